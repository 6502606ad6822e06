/*
 * Runs a step sequence a slice at a time. Advance resumes the same enumerator, stops after a false
 * step or when isSliceSpent reports true, and returns whether all steps have finished.
 */
namespace ActionSpeed.Core;

/// <summary>A stepped enumerator as a resumable job. A step yielding false ends the current slice;
/// a step yielding true continues unless the slice is spent.</summary>
public sealed class SlicedJob(IEnumerable<bool> steps)
{
    private readonly IEnumerator<bool> _steps = steps.GetEnumerator();

    public bool IsDone { get; private set; }

    public bool Advance(Func<bool> isSliceSpent)
    {
        while (!IsDone)
        {
            if (!_steps.MoveNext())
            {
                IsDone = true;
                break;
            }
            if (!_steps.Current || isSliceSpent()) break;
        }
        return IsDone;
    }
}
