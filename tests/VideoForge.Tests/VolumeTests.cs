/*
 * Analyzes a clip's loudness, then processes it in true-peak mode and in LUFS mode. It checks the
 * returned analysis against each target within a tolerance and expects H.264 video with AAC audio
 * in both outputs. Analysis of a clip without audio must throw InvalidOperationException. A token
 * that is already cancelled must make processing throw OperationCanceledException.
 */
using VideoForge.Models;
using VideoForge.Services;

namespace VideoForge.Tests;

public class VolumeTests
{
    // The view model's defaults: -14 LUFS (unused in true-peak mode), -1 dBTP (the ceiling in LUFS mode).
    [Fact]
    public async Task ProcessVolumeReachesTruePeakAndLufsTargets()
    {
        var clip = TestMedia.Clip("vol_in.mp4", 3);
        var ffmpeg = new FFmpegService();
        var info = await ffmpeg.ProbeAsync(clip);
        var before = await ffmpeg.AnalyzeAsync(clip);

        var peakOut = Path.Combine(TestMedia.Dir, "vol_peak.mp4");
        // True-peak mode with a -6 dBTP target; the measured peak must fall within 0.6 dB of it.
        var (_, peak) = await ffmpeg.ProcessVolumeAsync(clip, peakOut, ProcessingMode.TruePeakTarget, -14, -6, info, before);
        Assert.InRange(peak.TruePeak, -6.6, -5.4);
        Assert.Equal(["video:h264", "audio:aac"], TestMedia.Streams(peakOut));

        var lufsOut = Path.Combine(TestMedia.Dir, "vol_lufs.mp4");
        // LUFS mode with a -20 LUFS target and a -1 dBTP ceiling; integrated loudness must land
        // within 1 LU of the target.
        var (_, lufs) = await ffmpeg.ProcessVolumeAsync(clip, lufsOut, ProcessingMode.LufsTarget, -20, -1, info, before);
        Assert.InRange(lufs.IntegratedLoudness, -21, -19);
        Assert.Equal(["video:h264", "audio:aac"], TestMedia.Streams(lufsOut));
    }

    // The view model shows the error or, on cancel, deletes the partial output: both need the throw.
    [Fact]
    public async Task AnalyzeWithoutAudioAndCancelledRunThrow()
    {
        var ffmpeg = new FFmpegService();
        var silent = TestMedia.Make("vol_noaudio.mp4", "-f lavfi -i testsrc=size=320x240:rate=25:duration=1 -c:v libx264 -preset ultrafast");
        await Assert.ThrowsAsync<InvalidOperationException>(() => ffmpeg.AnalyzeAsync(silent));

        var clip = TestMedia.Clip("vol_cancel.mp4", 1);
        var info = await ffmpeg.ProbeAsync(clip);
        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException. The token is
        // cancelled before the call, and a default AudioAnalysis is passed in.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ffmpeg.ProcessVolumeAsync(clip,
            Path.Combine(TestMedia.Dir, "vol_cancel_out.mp4"), ProcessingMode.LufsTarget, -20, -1, info, new AudioAnalysis(),
            ct: new CancellationToken(true)));
    }
}
