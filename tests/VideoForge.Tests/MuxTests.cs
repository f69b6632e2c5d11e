/*
 * Muxes a silent video with a 16-bit WAV tone into different containers. MP4 output is expected to
 * carry AAC audio, while MKV keeps the PCM as it is. A rotation-tagged video requested as .mkv
 * gets .mov from ResolveRotationExtension. The mux into that .mov must keep both the rotation tag
 * and the PCM audio.
 */
using VideoForge.Services;

namespace VideoForge.Tests;

public class MuxTests
{
    /// <summary>
    /// Static initializers build the shared inputs once for the class, and both tests reuse them.
    /// </summary>
    private static readonly string SilentVideo = TestMedia.Make("mux_silent.mp4",
        "-f lavfi -i testsrc=size=320x240:rate=25:duration=1 -c:v libx264 -preset ultrafast -pix_fmt yuv420p");
    private static readonly string Wav = TestMedia.Make("mux_tone.wav", "-f lavfi -i sine=frequency=440:duration=1 -c:a pcm_s16le");

    [Fact]
    public async Task Mp4ReencodesAudioToAacWhileMkvKeepsPcm()
    {
        var ffmpeg = new FFmpegService();
        var mp4 = FFmpegService.GenerateOutputPath(SilentVideo, "muxed", ".mp4");
        var mkv = FFmpegService.GenerateOutputPath(SilentVideo, "muxed", ".mkv");

        await ffmpeg.MuxAsync(SilentVideo, Wav, mp4);
        await ffmpeg.MuxAsync(SilentVideo, Wav, mkv);

        Assert.Equal(["video:h264", "audio:aac"], TestMedia.Streams(mp4));
        Assert.Equal(["video:h264", "audio:pcm_s16le"], TestMedia.Streams(mkv));
    }

    [Fact]
    public async Task RotatedVideoAskedAsMkvIsWrittenAsMovKeepingRotationAndPcm()
    {
        // Copying the streams and setting rotate=90 on the first video stream gives a
        // rotation-tagged source without re-encoding.
        var rotated = TestMedia.Make("mux_rot90.mp4", $"-i \"{SilentVideo}\" -c copy -metadata:s:v:0 rotate=90");
        var ffmpeg = new FFmpegService();
        var audioCodec = (await ffmpeg.ProbeAsync(Wav)).AudioCodec;

        // The view model passes the audio file's codec, since .mkv copies the audio.
        var ext = FFmpegService.ResolveRotationExtension(".mkv", await ffmpeg.ProbeAsync(rotated), audioCodec, keepsSubtitles: false);
        Assert.Equal(".mov", ext);

        var output = FFmpegService.GenerateOutputPath(rotated, "muxed", ext);
        await ffmpeg.MuxAsync(rotated, Wav, output);
        var info = await ffmpeg.ProbeAsync(output);
        Assert.True(info.HasRotation);
        Assert.Equal(("h264", "pcm_s16le"), (info.VideoCodec, info.AudioCodec));
    }
}
