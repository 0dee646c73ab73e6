// Stand-in devices: the load a stand-in gauge's sensor sees, a slow swing over 20 s with a little ripple.
using System;
using System.Diagnostics;

namespace DeviceStandIn;

internal static class SimulatedLoad
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    public static double Milliseconds => Clock.Elapsed.TotalMilliseconds;

    public static float At(float capacity)
    {
        var seconds = Clock.Elapsed.TotalSeconds;
        return (float)(0.4 * capacity * Math.Sin(2 * Math.PI * seconds / 20) + 0.001 * capacity * Math.Sin(seconds * 37));
    }
}
