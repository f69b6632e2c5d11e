/*
 * Merges a 3 s clip and a 4 s clip, one with an apostrophe in its file name. It expects the
 * requested path back, a length near 7 s, and H.264 video with AAC audio.
 */
using VideoForge.Services;

namespace VideoForge.Tests;

public class MergeTests
{
    [Fact]
    public async Task MergesTwoClipsOneNamedWithAnApostrophe()
    {
        var first = TestMedia.Clip("merge_a.mp4", 3);
        var second = TestMedia.Clip("merge_O'Brien.mp4", 4);
        var output = FFmpegService.GenerateOutputPath(first, "merged");

        var result = await new FFmpegService().MergeAsync([first, second], output);

        Assert.Equal(output, result);
        Assert.InRange(TestMedia.Duration(result), 6.8, 7.2);
        Assert.Equal(["video:h264", "audio:aac"], TestMedia.Streams(result));
    }
}
