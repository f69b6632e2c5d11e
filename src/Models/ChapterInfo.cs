/*
 * Describes one chapter marker as a start time and a name, with the time also exposed as editable
 * text.
 */
using VideoForge.Services;

namespace VideoForge.Models;

public class ChapterInfo
{
    /// <summary> Time を UI 編集用に HH:mm:ss.fff 文字列で公開する。 </summary>
    public string TimeString
    {
        // Hours come from TotalHours, so they are not limited to 0-23, e.g. 1h 2m 3.5s gives
        // "01:02:03.500".
        get => $"{(int)Time.TotalHours:D2}:{Time.Minutes:D2}:{Time.Seconds:D2}.{Time.Milliseconds:D3}";
        // Text that fails the format check is silently dropped, and Time keeps its previous value.
        set
        {
            if (FFmpegService.IsValidTimeFormat(value))
                Time = TimeSpan.FromSeconds(FFmpegService.TimeToSeconds(value));
        }
    }

    public TimeSpan Time { get; set; }
    public string Name { get; set; } = string.Empty;
}
