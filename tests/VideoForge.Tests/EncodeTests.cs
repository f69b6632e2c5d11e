/*
 * Runs real encodes through EncodeAsync with settings built the way the view model builds them. It
 * then checks the output streams, the 854x480 size and the ".log" file written next to the output.
 * A second case blocks the log by creating a directory at its path and expects the encode to
 * finish anyway. A third case checks that TestEncoderAsync tells a working encoder from an unknown
 * name.
 */
using VideoForge.Models;
using VideoForge.Services;

namespace VideoForge.Tests;

public class EncodeTests
{
    // As EncodeViewModel.ExecuteAsync builds them: Copy audio, "original" frame rate, all threads.
    private static EncodeSettings Settings(string sourceCodec) =>
        new(1800, "libx264", "ultrafast", "854x480", "original", Environment.ProcessorCount.ToString(),
            UseHwAccel: false, "-c:a copy", SourceVideoCodec: sourceCodec, Deinterlace: false);

    private static string Clip(string name) =>
        TestMedia.Make(name, "-f lavfi -i testsrc=size=640x360:rate=25:duration=1 -f lavfi -i sine=duration=1 " +
                             "-c:v libx264 -preset ultrafast -pix_fmt yuv420p -c:a aac");

    [Fact]
    public async Task EncodeScalesToH264AndWritesLogBesideOutput()
    {
        var input = Clip("enc_in.mp4");
        var output = Path.Combine(TestMedia.Dir, "enc_out.mp4");
        var ffmpeg = new FFmpegService();
        var info = await ffmpeg.ProbeAsync(input);
        var lines = new List<string>();

        await ffmpeg.EncodeAsync(input, output, Settings(info.VideoCodec), info.Duration.TotalSeconds, null, lines.Add);

        Assert.Equal(["video:h264", "audio:aac"], TestMedia.Streams(output));
        Assert.Equal("854\n480", TestMedia.ProbeEntry(output, "stream=width,height -select_streams v"));
        // The log must open with a "# " header line, followed by the exact ffmpeg command line
        // that was also reported to the callback, and then progress lines containing "frame=".
        var log = File.ReadAllLines(output + ".log");
        Assert.StartsWith("# ", log[0]);
        Assert.Equal(lines.Single(l => l.StartsWith("ffmpeg ")), log[1]);
        Assert.Contains(log, l => l.Contains("frame="));
    }

    [Fact]
    public async Task EncodeGoesOnWhenLogFileCannotBeOpened()
    {
        var input = Clip("enc_nolog_in.mp4");
        var output = Path.Combine(TestMedia.Dir, "enc_nolog_out.mp4");
        // A directory with the log file's name makes opening that file fail.
        Directory.CreateDirectory(output + ".log");
        var ffmpeg = new FFmpegService();

        // A duration of 1 and no callbacks; the source codec is given as h264 without probing,
        // matching how Clip encodes its input.
        await ffmpeg.EncodeAsync(input, output, Settings("h264"), 1);

        Assert.Contains("video:h264", TestMedia.Streams(output));
    }

    [Fact]
    public async Task TestEncoderTellsWorkingEncoderFromUnknownOne()
    {
        var ffmpeg = new FFmpegService();
        Assert.True(await ffmpeg.TestEncoderAsync("libx264"));
        Assert.False(await ffmpeg.TestEncoderAsync("no_such_encoder"));
    }
}
