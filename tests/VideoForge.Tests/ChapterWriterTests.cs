/*
 * Each case builds a small file with FFmpeg, writes or removes chapters and checks two things.
 * FFprobe must read back exactly the chapters given, and the streams, tags and trailing bytes the
 * file already had must still be there. ReadBack turns each chapter into "seconds name" so whole
 * lists can be compared as strings. Count counts probed streams by type prefix. The collection
 * attribute keeps these cases from running alongside the other class that calls
 * WriteChaptersAsync.
 */
using System.Buffers.Binary;
using VideoForge.Models;
using VideoForge.Services;

namespace VideoForge.Tests;

// WriteChaptersAsync has one metadata file per process: the classes that call it don't run at the same time.
/// <summary>Faults of writing and removing chapters in place: the user's file must keep its layout, streams and tags.</summary>
[Collection("ChapterMetadataFile")]
public class ChapterWriterTests
{
    private static ChapterInfo[] Chapters(params (double s, string name)[] cs) =>
        cs.Select(c => new ChapterInfo { Time = TimeSpan.FromSeconds(c.s), Name = c.name }).ToArray();

    /// <summary>
    /// The "0.###" format drops trailing zeros, so 10 s gives "10" and 1.5 s gives "1.5". An
    /// unnamed chapter at zero gives "0 ".
    /// </summary>
    private static async Task<string[]> ReadBack(string path) =>
        (await new FFmpegService().ExtractChaptersAsync(path)).Select(c => $"{c.Time.TotalSeconds:0.###} {c.Name}").ToArray();

    /// <summary>
    /// Matches entries that begin with the type and a colon, such as "audio:".
    /// </summary>
    private static int Count(string path, string type) => TestMedia.Streams(path).Count(s => s.StartsWith(type + ":"));

    [Fact]
    public void FastStartMp4IsRefusedAndLeftUnchanged()
    {
        // The faststart flag puts the movie header before the media data. The writer must throw
        // without touching a single byte.
        var path = TestMedia.Clip("cw_faststart.mp4", 1, "-movflags +faststart");
        var before = File.ReadAllBytes(path);
        Assert.Throws<InvalidOperationException>(() => Mp4ChapterWriter.WriteChapters(path, Chapters((0, "A"))));
        Assert.Equal(before, File.ReadAllBytes(path));
    }

    [Fact]
    public async Task Mp4ChaptersReadBackAtTheirTimesAndTheTitleTagStays()
    {
        var path = TestMedia.Make("cw_times.mp4", "-f lavfi -i testsrc=size=64x48:rate=1:duration=100 " +
                                                  "-c:v libx264 -preset ultrafast -pix_fmt yuv420p -metadata title=Holiday");
        Mp4ChapterWriter.WriteChapters(path, Chapters((60, "B"), (10, "A"), (90, "C")));
        // The chapters are given out of order and come back sorted. An unnamed chapter at 0
        // appears in front because the first given chapter starts at 10 s.
        Assert.Equal(new[] { "0 ", "10 A", "60 B", "90 C" }, await ReadBack(path));
        Assert.Equal("Holiday", TestMedia.ProbeEntry(path, "format_tags=title"));
    }

    [Fact]
    public async Task Mp4WithTwoAudioTracksKeepsThemAndReadsBackExactlyTheChapters()
    {
        var path = TestMedia.Make("cw_2audio.mp4", "-f lavfi -i testsrc=size=64x48:rate=5:duration=3 -f lavfi -i sine=duration=3 " +
                                                   "-f lavfi -i sine=frequency=880:duration=3 -map 0 -map 1 -map 2 " +
                                                   "-c:v libx264 -preset ultrafast -pix_fmt yuv420p -c:a aac");
        Mp4ChapterWriter.WriteChapters(path, Chapters((0, "Start"), (1.5, "Middle")));
        Assert.Equal(2, Count(path, "audio"));
        Assert.Equal(new[] { "0 Start", "1.5 Middle" }, await ReadBack(path));
    }

    [Fact]
    public async Task BoxesAfterMoovAreKept()
    {
        var path = TestMedia.Clip("cw_tail.mp4", 2);
        // A complete 16-byte free box: the big-endian size 16, the four-letter type, then 8
        // payload bytes.
        byte[] free = [0, 0, 0, 16, (byte)'f', (byte)'r', (byte)'e', (byte)'e', 1, 2, 3, 4, 5, 6, 7, 8];
        File.AppendAllBytes(path, free);
        Mp4ChapterWriter.WriteChapters(path, Chapters((0, "A"), (1, "B")));
        // The box must still be the file's last 16 bytes after the rewrite.
        Assert.Equal(free, File.ReadAllBytes(path)[^16..]);
        Assert.Equal(new[] { "0 A", "1 B" }, await ReadBack(path));
    }

    [Fact]
    public async Task MovSubtitleTrackStaysAndATrackWithATimecodeReferenceGetsTheChapters()
    {
        var srt = Path.Combine(TestMedia.Dir, "cw_movsub.srt");
        File.WriteAllText(srt, "1\n00:00:00,000 --> 00:00:01,000\nHello\n");
        // -timecode adds a timecode track, and the subtitle track must survive the write.
        var path = TestMedia.Make("cw_sub.mov", $"-f lavfi -i testsrc=size=64x48:rate=5:duration=3 -i \"{srt}\" -map 0 -map 1 " +
                                                "-c:v libx264 -preset ultrafast -pix_fmt yuv420p -c:s mov_text -timecode 01:00:00:00");
        Mp4ChapterWriter.WriteChapters(path, Chapters((0, "Start"), (1.5, "Middle")));
        Assert.Equal(new[] { "0 Start", "1.5 Middle" }, await ReadBack(path));
        Assert.Equal(1, Count(path, "subtitle"));
    }

    [Fact]
    public async Task ExistingChapterTrackWithItsOwnTimescaleGetsTheNewTimes()
    {
        var meta = Path.Combine(TestMedia.Dir, "cw_meta.txt");
        File.WriteAllText(meta, ";FFMETADATA1\n[CHAPTER]\nTIMEBASE=1/1000\nSTART=0\nEND=3000\ntitle=Old\n");
        var path = TestMedia.Make("cw_ts.mov", $"-f lavfi -i testsrc=size=64x48:rate=5:duration=3 -i \"{meta}\" -map_chapters 1 " +
                                               "-c:v libx264 -preset ultrafast -pix_fmt yuv420p -movie_timescale 600");
        // The chapter track is the last one: its media timescale becomes 1200 against the movie's 600.
        var bytes = File.ReadAllBytes(path);
        // In a version-0 mdhd, the timescale sits 16 bytes after the box type: version and flags,
        // creation and modification times come first. If the writer used the movie's 600 here, a
        // chapter at 2 s would be stored as 1200 units and read back as 1 s.
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(bytes.AsSpan().LastIndexOf("mdhd"u8) + 16), 1200);
        File.WriteAllBytes(path, bytes);
        Mp4ChapterWriter.WriteChapters(path, Chapters((0, "A"), (2, "B")));
        Assert.Equal(new[] { "0 A", "2 B" }, await ReadBack(path));
    }

    [Fact]
    public async Task MkvKeepsEveryStreamAndItsTitleWhenChaptersAreWrittenAndRemoved()
    {
        var srt = Path.Combine(TestMedia.Dir, "cw_sub.srt");
        File.WriteAllText(srt, "1\n00:00:00,000 --> 00:00:01,000\nHello\n");
        var path = TestMedia.Make("cw_streams.mkv", "-f lavfi -i testsrc=size=64x48:rate=5:duration=3 -f lavfi -i sine=duration=3 " +
                                                    $"-f lavfi -i sine=frequency=880:duration=3 -i \"{srt}\" -map 0 -map 1 -map 2 -map 3 " +
                                                    "-c:v libx264 -preset ultrafast -pix_fmt yuv420p -c:a aac -c:s srt -metadata title=Holiday");
        var ffmpeg = new FFmpegService();

        await ffmpeg.WriteChaptersAsync(path, Chapters((0, "Start"), (1.5, "Middle")));
        Assert.Equal(new[] { "0 Start", "1.5 Middle" }, await ReadBack(path));
        // Two audio streams, one subtitle and the title tag must all survive the write, and the
        // removal below.
        Assert.Equal((2, 1, "Holiday"), (Count(path, "audio"), Count(path, "subtitle"), TestMedia.ProbeEntry(path, "format_tags=title")));

        await ffmpeg.RemoveChaptersAsync(path);
        Assert.Empty(await ReadBack(path));
        Assert.Equal((2, 1, "Holiday"), (Count(path, "audio"), Count(path, "subtitle"), TestMedia.ProbeEntry(path, "format_tags=title")));
    }
}
