/*
 * Holds probed properties of a media file and formats its video and audio properties as short
 * display lines. HasVideo controls whether any video line is produced, and an empty AudioCodec
 * suppresses the audio line.
 */
namespace VideoForge.Models;

public class MediaInfo
{
    public string FilePath { get; set; } = string.Empty;
    public TimeSpan Duration { get; set; }
    public string ContainerFormat { get; set; } = string.Empty;

    public bool HasVideo { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public long VideoBitrate { get; set; }
    public string VideoCodec { get; set; } = string.Empty;
    public string FrameRate { get; set; } = string.Empty;
    /// <summary>v:0 field_order。progressive=プログレッシブ、tt/bb/tb/bt=インターレース</summary>
    public string FieldOrder { get; set; } = string.Empty;

    /// <summary>field_order が tt/bb/tb/bt のいずれか</summary>
    public bool IsInterlaced => FieldOrder is "tt" or "bb" or "tb" or "bt";

    /// <summary>v:0 の回転角 (0-359 度)。</summary>
    public int Rotation { get; set; }
    public bool HasRotation => Rotation != 0;

    public bool HasTextSubtitles { get; set; }
    public bool HasImageSubtitles { get; set; }

    public string AudioCodec { get; set; } = string.Empty;
    public int AudioBitrate { get; set; }
    public int SampleRate { get; set; }
    public int Channels { get; set; }

    public string VideoDisplayString()
    {
        if (!HasVideo)
            return "-";

        // Integer division truncates, so 2499999 bps shows as "2499 kbps", and zero or less shows
        // as "N/A".
        var bitrate = VideoBitrate > 0 ? $"{VideoBitrate / 1000} kbps" : "N/A";
        // The suffix is added only when FieldOrder names an interlaced order.
        var interlace = IsInterlaced ? " interlaced" : "";
        // The hh specifier shows only the hours component (0-23) of Duration, not the day count.
        return $"{VideoCodec.ToUpperInvariant()}  {Width}x{Height}  {FrameRate} fps{interlace}  {bitrate}  [{Duration:hh\\:mm\\:ss}]";
    }

    public string AudioDisplayString()
    {
        // Audio has no separate flag, so an empty codec name is what marks a file with no audio.
        if (string.IsNullOrEmpty(AudioCodec))
            return "-";

        // The same truncation applies here, so 128000 gives "128 kbps".
        var bitrate = AudioBitrate > 0 ? $"{AudioBitrate / 1000} kbps" : "N/A";

        // Counts 1 and 2 are looked up through Lang.Get, 6 and 8 use fixed layout names, and any
        // other count such as 4 becomes "4ch".
        string ch = Channels switch
        {
            1 => Lang.Get("Mono"),
            2 => Lang.Get("Stereo"),
            6 => "5.1ch",
            8 => "7.1ch",
            _ => $"{Channels}ch"
        };

        return $"{AudioCodec.ToUpperInvariant()}  {SampleRate} Hz  {ch}  {bitrate}";
    }
}
