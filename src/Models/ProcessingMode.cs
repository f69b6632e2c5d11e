/*
 * Two processing modes, named for a true-peak target and a LUFS target.
 */
namespace VideoForge.Models;

public enum ProcessingMode
{
    TruePeakTarget,
    LufsTarget,
}
