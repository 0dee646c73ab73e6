/*
 * Holds a pair of doubles and gives them component-wise arithmetic and comparison operators, so a
 * two-valued reading can be added, scaled, compared or differenced as one value. Each operator
 * returns a new instance. Neither operand may be null.
 */
namespace RALMEFEN.Jallatix.Devices.Helpers;

internal class DoubleTuple : Tuple<double, double>
{
    #region Public Constructors

    public DoubleTuple(double value1, double value2) : base(value1, value2)
    {
    }

    #endregion Public Constructors

    #region Public Methods

    /// <summary>
    /// Adds Item1 to Item1 and Item2 to Item2; for example, (1, 5) + (2, 3) gives (3, 8).
    /// </summary>
    public static DoubleTuple operator +(DoubleTuple reading1, DoubleTuple reading2)
    {
        return new DoubleTuple(reading1.Item1 + reading2.Item1, reading1.Item2 + reading2.Item2);
    }

    public static DoubleTuple operator -(DoubleTuple reading1, DoubleTuple reading2)
    {
        return new DoubleTuple(reading1.Item1 - reading2.Item1, reading1.Item2 - reading2.Item2);
    }

    public static DoubleTuple operator *(DoubleTuple reading1, DoubleTuple reading2)
    {
        return new DoubleTuple(reading1.Item1 * reading2.Item1, reading1.Item2 * reading2.Item2);
    }

    public static DoubleTuple operator *(DoubleTuple reading1, double valueConstant)
    {
        return new DoubleTuple(reading1.Item1 * valueConstant, reading1.Item2 * valueConstant);
    }

    /// <summary>
    /// Divides per component with double semantics, so a zero divisor gives Infinity or NaN rather
    /// than throwing.
    /// </summary>
    public static DoubleTuple operator /(DoubleTuple reading1, DoubleTuple reading2)
    {
        return new DoubleTuple(reading1.Item1 / reading2.Item1, reading1.Item2 / reading2.Item2);
    }

    public static DoubleTuple operator /(DoubleTuple reading1, double valueConstant)
    {
        return new DoubleTuple(reading1.Item1 / valueConstant, reading1.Item2 / valueConstant);
    }

    /// <summary>
    /// True when either component is greater. For example, (1, 5) &gt; (2, 3) is true because 5
    /// &gt; 3, even though 1 &lt; 2. The same either-component rule holds for &lt;, &gt;= and
    /// &lt;=.
    /// </summary>
    public static bool operator >(DoubleTuple reading1, DoubleTuple reading2)
    {
        return reading1.Item1 > reading2.Item1 || reading1.Item2 > reading2.Item2;
    }

    public static bool operator <(DoubleTuple reading1, DoubleTuple reading2)
    {
        return reading1.Item1 < reading2.Item1 || reading1.Item2 < reading2.Item2;
    }

    public static bool operator >=(DoubleTuple reading1, DoubleTuple reading2)
    {
        return reading1.Item1 >= reading2.Item1 || reading1.Item2 >= reading2.Item2;
    }

    /// <summary>
    /// Compares both components against one scalar and is true if either reaches it. For example,
    /// (0.2, 7) &gt;= 5 is true.
    /// </summary>
    public static bool operator >=(DoubleTuple reading1, double valueConstant)
    {
        return reading1.Item1 >= valueConstant || reading1.Item2 >= valueConstant;
    }

    public static bool operator <=(DoubleTuple reading1, double valueConstant)
    {
        return reading1.Item1 <= valueConstant || reading1.Item2 <= valueConstant;
    }

    public static bool operator <=(DoubleTuple reading1, DoubleTuple reading2)
    {
        return reading1.Item1 <= reading2.Item1 || reading1.Item2 <= reading2.Item2;
    }

    /// <summary>
    /// Raises each component to the given power with Math.Pow; for example, (2, 3) ^ 2 gives (4,
    /// 9).
    /// </summary>
    public static DoubleTuple operator ^(DoubleTuple reading1, double valueConstant)
    {
        return new DoubleTuple(Math.Pow(reading1.Item1, valueConstant), Math.Pow(reading1.Item2, valueConstant));
    }

    /// <summary>
    /// Gives the absolute per-component difference; for example, (1, 5) % (4, 2) gives (3, 3).
    /// </summary>
    public static DoubleTuple operator %(DoubleTuple reading1, DoubleTuple reading2)
    {
        return new DoubleTuple(Math.Abs(reading1.Item1 - reading2.Item1), Math.Abs(reading1.Item2 - reading2.Item2));
    }

    #endregion Public Methods
}
