/*
 * Exercises cutting by time range. It covers a single 2 to 5 s cut, and two ranges merged with
 * chapters, checked by duration and chapter start. Further cases cover a source whose chapters run
 * past the cut and a transport stream with a nonzero start time; each cut should still last about
 * 3 s. The last case requires the time-text parser to refuse a decimal comma.
 */
using VideoForge.Services;

namespace VideoForge.Tests;

public class ExtractTests
{
    [Fact]
    public async Task ExtractsOneRangeAndMergesRangesWithChapters()
    {
        var clip = TestMedia.Clip("extract_src.mp4", 12);
        var ffmpeg = new FFmpegService();
        var duration = (await ffmpeg.ProbeAsync(clip)).Duration.TotalSeconds;

        var cut = Path.Combine(TestMedia.Dir, "extract_cut.mp4");
        await ffmpeg.ExtractAsync(clip, FFmpegService.TimeToSeconds("00:00:02.000"), FFmpegService.TimeToSeconds("00:00:05.000"),
            cut, duration, new Progress<string>());
        // 5.000 minus 2.000 gives 3 s; the window of plus or minus 0.2 s allows for small drift at
        // the cut points.
        Assert.InRange(TestMedia.Duration(cut), 2.8, 3.2);

        var merged = Path.Combine(TestMedia.Dir, "extract_merged.mp4");
        // The ranges (1,3) and (6,9) last 2 s and 3 s, so the merged file should last about 5 s.
        await ffmpeg.ExtractAndMergeAsync(clip, [(1, 3), (6, 9)], merged, duration, true, new Progress<string>());
        Assert.InRange(TestMedia.Duration(merged), 4.8, 5.2);
        var chapters = await ffmpeg.ExtractChaptersAsync(merged);
        Assert.Equal(2, chapters.Count);
        // With chapters on, the second chapter starts where the first 2 s range ends in the merged
        // file.
        Assert.InRange(chapters[1].Time.TotalSeconds, 1.9, 2.1);
    }

    [Fact]
    public async Task CutIsTrimmedToTheRangeWhenTheSourceHasChaptersPastIt()
    {
        var meta = Path.Combine(TestMedia.Dir, "extract_chapters.txt");
        // The metadata file defines two chapters, 0 to 4 s and 4 to 12 s, in a millisecond
        // timebase; the second runs well past the 5 s end of the cut.
        File.WriteAllText(meta, ";FFMETADATA1\n[CHAPTER]\nTIMEBASE=1/1000\nSTART=0\nEND=4000\n" +
                                "[CHAPTER]\nTIMEBASE=1/1000\nSTART=4000\nEND=12000\n");
        var clip = TestMedia.Make("extract_chaptered.mp4",
            "-f lavfi -i testsrc=size=320x240:rate=25:duration=12 -i \"" + meta + "\" -map 0 -map_chapters 1 " +
            "-c:v libx264 -preset ultrafast -pix_fmt yuv420p -g 25");

        var cut = Path.Combine(TestMedia.Dir, "extract_chaptered_cut.mp4");
        await new FFmpegService().ExtractAsync(clip, 2, 5, cut, 12);
        Assert.InRange(TestMedia.Duration(cut), 2.8, 3.2);
    }

    [Fact]
    public async Task CutFromTransportStreamCountsFromItsStartTime()
    {
        // ffmpeg's TS output starts at 1.4 s, which ffprobe's -read_intervals counts in. Without
        // audio the keyframes fall on whole seconds from the start.
        var clip = TestMedia.Make("extract_src.ts",
            "-f lavfi -i testsrc=size=320x240:rate=25:duration=8 -c:v libx264 -preset ultrafast -pix_fmt yuv420p -g 25");
        var cut = Path.Combine(TestMedia.Dir, "extract_ts_cut.ts");
        // The cut runs from 2 to 5 s counted from the file's own start, so its expected length is
        // still about 3 s.
        await new FFmpegService().ExtractAsync(clip, 2, 5, cut, TestMedia.Duration(clip));
        Assert.InRange(TestMedia.Duration(cut), 2.8, 3.2);
    }

    [Fact]
    public void StartEndTextWithDecimalCommaIsRefusedNotReadAsThousands()
    {
        // A comma is no decimal mark here, nor a thousands separator (5500 s).
        Assert.False(FFmpegService.IsValidTimeFormat("00:00:05,500"));
        // Besides failing validation, the text makes the parser itself throw FormatException
        // instead of returning a number.
        Assert.Throws<FormatException>(() => FFmpegService.TimeToSeconds("00:00:05,500"));
    }
}
