/*
 * Holds the settings for one encode and works out the hardware encoder vendor from the encoder
 * name.
 */
namespace VideoForge.Models;

public enum HwVendor { None, Nvenc, Amf, Qsv }

public record EncodeSettings(
    int BitrateKbps,
    string Encoder,
    string Preset,
    string Resolution,
    string FrameRate,
    string Threads,
    bool UseHwAccel,
    string AudioArgs,
    string? SourceVideoCodec = null,
    bool Deinterlace = false
)
{
    /// <summary>
    /// Matching uses case-sensitive substring checks in the order nvenc, amf, qsv, so "h264_nvenc"
    /// gives Nvenc and "libx264" gives None.
    /// </summary>
    public HwVendor Vendor => Encoder switch
    {
        var e when e.Contains("nvenc") => HwVendor.Nvenc,
        var e when e.Contains("amf") => HwVendor.Amf,
        var e when e.Contains("qsv") => HwVendor.Qsv,
        _ => HwVendor.None
    };
}
