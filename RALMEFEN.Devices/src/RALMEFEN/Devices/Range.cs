/*
 * Settable minimum and maximum implementing IRange<T>.
 */
namespace RALMEFEN.Devices;

public class Range<T> : IRange<T>
{
    public T Minimum { get; set; }

    public T Maximum { get; set; }
}
