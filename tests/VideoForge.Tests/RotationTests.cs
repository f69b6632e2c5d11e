/*
 * Tags a copy of a plain clip with rotate=90. It expects the probe to report a rotation of 90 or
 * 270, accepting either value, and the advice to flag .mkv as an unsafe container. The untagged
 * original gets no advice.
 */
using VideoForge.Models;
using VideoForge.Services;

namespace VideoForge.Tests;

public class RotationTests
{
    [Fact]
    public async Task ProbeReadsRotationTagAndAdvisesAgainstMkv()
    {
        var plain = TestMedia.Clip("rot_plain.mp4", 1);
        var rotated = TestMedia.Make("rot_90.mp4", $"-i \"{plain}\" -c copy -metadata:s:v:0 rotate=90");
        var ffmpeg = new FFmpegService();

        var info = await ffmpeg.ProbeAsync(rotated);
        Assert.True(info.HasRotation);
        Assert.Contains(info.Rotation, new[] { 90, 270 });
        Assert.Equal(RotationOutputAdvice.UnsafeContainer, FFmpegService.AdviseRotationOutput(".mkv", info));

        var untagged = await ffmpeg.ProbeAsync(plain);
        Assert.False(untagged.HasRotation);
        Assert.Equal(RotationOutputAdvice.None, FFmpegService.AdviseRotationOutput(".mkv", untagged));
    }
}
