/*
 * Checks audio demuxing. The output extension comes from the probed audio codec. "copy" keeps the
 * stream as it is, while "wav" converts it to 16-bit little-endian PCM. A clip with no audio
 * stream makes the demux throw. Each case probes the clip, builds the output path, demuxes, then
 * reads back the stream list.
 */
using VideoForge.Services;

namespace VideoForge.Tests;

public class DemuxTests
{
    [Fact]
    public async Task CopyGivesTheAacTrackAsM4aAndWavGives16BitPcm()
    {
        var clip = TestMedia.Clip("demux.mp4", 2);
        var ffmpeg = new FFmpegService();
        var info = await ffmpeg.ProbeAsync(clip);

        // The extension is chosen before demuxing, so the AAC test clip is expected to map to
        // .m4a, which the assertion below pins down.
        var copied = Path.Combine(TestMedia.Dir, "demux_audio" + FFmpegService.AudioExtensionForCodec(info.AudioCodec));
        await ffmpeg.DemuxAudioAsync(clip, copied, "copy");
        Assert.EndsWith(".m4a", copied);
        Assert.Equal(new[] { "audio:aac" }, TestMedia.Streams(copied));

        var wav = Path.Combine(TestMedia.Dir, "demux_audio.wav");
        await ffmpeg.DemuxAudioAsync(clip, wav, "wav");
        Assert.Equal(new[] { "audio:pcm_s16le" }, TestMedia.Streams(wav));

        // Big-endian PCM (QuickTime "twos"), which WAV can't hold, is copied into Matroska audio.
        var camera = TestMedia.Make("demux_twos.mov",
            "-f lavfi -i testsrc=size=320x240:rate=25:duration=1 -f lavfi -i sine=duration=1 -c:v libx264 -preset ultrafast -pix_fmt yuv420p -c:a pcm_s16be");
        // The camera-style clip is probed first, so the extension follows its pcm_s16be codec
        // rather than a fixed one.
        var twos = Path.Combine(TestMedia.Dir, "demux_twos_audio" + FFmpegService.AudioExtensionForCodec((await ffmpeg.ProbeAsync(camera)).AudioCodec));
        await ffmpeg.DemuxAudioAsync(camera, twos, "copy");
        Assert.Equal(new[] { "audio:pcm_s16be" }, TestMedia.Streams(twos));
    }

    [Fact]
    public async Task ClipWithoutAudioRaisesAnError()
    {
        var clip = TestMedia.Make("demux_silent.mp4",
            "-f lavfi -i testsrc=size=320x240:rate=25:duration=1 -c:v libx264 -preset ultrafast -pix_fmt yuv420p");
        var output = Path.Combine(TestMedia.Dir, "demux_silent_audio.mka");

        // Only InvalidOperationException satisfies ThrowsAsync here; any other failure type fails
        // the test.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new FFmpegService().DemuxAudioAsync(clip, output, "copy"));
    }
}
