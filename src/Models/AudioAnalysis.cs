namespace VideoForge.Models;

/// <summary>
/// Loudness measurement results for one audio track.
/// </summary>
public class AudioAnalysis
{
    /// <summary> 統合ラウドネス (LUFS)。 </summary>
    public double IntegratedLoudness { get; set; }

    /// <summary> トゥルーピーク (dBTP)。 </summary>
    public double TruePeak { get; set; }

    /// <summary> ラウドネスレンジ (LRA, LU)。 </summary>
    public double LoudnessRange { get; set; }
}
