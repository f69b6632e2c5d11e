/*
 * Declares a five-member enum whose default value, zero, is None.
 */
namespace VideoForge.Models
{
    public enum RotationOutputAdvice
    {
        None,
        WrittenAsMov,
        WrittenAsMovSubtitlesDropped,
        MovNotPossible,
        UnsafeContainer,
    }
}
