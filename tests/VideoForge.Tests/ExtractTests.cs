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
        Assert.InRange(TestMedia.Duration(cut), 2.8, 3.2);

        var merged = Path.Combine(TestMedia.Dir, "extract_merged.mp4");
        await ffmpeg.ExtractAndMergeAsync(clip, [(1, 3), (6, 9)], merged, duration, true, new Progress<string>());
        Assert.InRange(TestMedia.Duration(merged), 4.8, 5.2);
        var chapters = await ffmpeg.ExtractChaptersAsync(merged);
        Assert.Equal(2, chapters.Count);
        Assert.InRange(chapters[1].Time.TotalSeconds, 1.9, 2.1);
    }

    [Fact]
    public void StartEndTextWithDecimalCommaIsRefusedNotReadAsThousands()
    {
        // A comma is no decimal mark here, nor a thousands separator (5500 s).
        Assert.False(FFmpegService.IsValidTimeFormat("00:00:05,500"));
        Assert.Throws<FormatException>(() => FFmpegService.TimeToSeconds("00:00:05,500"));
    }
}
