/*
 * Round-trip checks on real clips. The MP4 chapter writer edits a file in place, and FFmpeg reads
 * the chapters back with their names and times. The file's duration must not change. For MKV the
 * chapters go in and come out again through FFmpegService.
 */
using VideoForge.Models;
using VideoForge.Services;

namespace VideoForge.Tests;

// WriteChaptersAsync has one metadata file per process: the classes that call it don't run at the same time.
[Collection("ChapterMetadataFile")]
public class ChapterTabTests
{
    /// <summary>
    /// 4.5 s puts one mark between whole seconds, which the rounding assertion checks.
    /// </summary>
    private static readonly ChapterInfo[] ThreeChapters =
    [
        new() { Time = TimeSpan.Zero, Name = "Intro" },
        new() { Time = TimeSpan.FromSeconds(4.5), Name = "Middle" },
        new() { Time = TimeSpan.FromSeconds(8), Name = "End" },
    ];

    [Fact]
    public async Task Mp4ChaptersWrittenInPlaceReadBackWithNamesAndTimes()
    {
        var clip = TestMedia.Clip("chapters.mp4", 10);
        var duration = TestMedia.Duration(clip);

        Mp4ChapterWriter.WriteChapters(clip, ThreeChapters);

        var read = await new FFmpegService().ExtractChaptersAsync(clip);
        Assert.Equal(new[] { "Intro", "Middle", "End" }, read.Select(c => c.Name));
        // Rounding to two decimals absorbs small timescale conversion error, so 4.5 passes even if
        // it is stored as 4.4999.
        Assert.Equal(new[] { 0, 4.5, 8 }, read.Select(c => Math.Round(c.Time.TotalSeconds, 2)));
        // The duration must agree to two decimal places before and after the in-place write.
        Assert.Equal(duration, TestMedia.Duration(clip), 2);
    }

    [Fact]
    public async Task MkvChaptersWrittenThenRemovedThroughFFmpeg()
    {
        var clip = TestMedia.Clip("chapters.mkv", 10);
        var ffmpeg = new FFmpegService();

        await ffmpeg.WriteChaptersAsync(clip, ThreeChapters.ToList());
        Assert.Equal(3, (await ffmpeg.ExtractChaptersAsync(clip)).Count);

        await ffmpeg.RemoveChaptersAsync(clip);
        Assert.Empty(await ffmpeg.ExtractChaptersAsync(clip));
    }
}
