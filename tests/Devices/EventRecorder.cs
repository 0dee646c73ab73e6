using System.Collections.Generic;
using System.Threading;
using RALMEFEN.Devices;
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Interfaces;

namespace Jallatix.Tests.Devices;

/// <summary>Receives what a measurement reports; Ended is set by the event that ends a run.</summary>
internal class EventRecorder : IForceMeasuringEvents
{
    // A gauge reader runs three looping tasks and the measurement a fourth on the thread pool.
    static EventRecorder() => ThreadPool.SetMinThreads(32, 32);

    public List<IReadingPacket> Readings { get; } = new List<IReadingPacket>();

    public EPeak? Break { get; private set; }

    public bool AutoStopped { get; private set; }

    public ManualResetEventSlim Ended { get; } = new ManualResetEventSlim();

    public void OnReadingReceived(params IReadingPacket[] readings)
    {
        lock (Readings)
            Readings.AddRange(readings);
    }

    public void OnBreakDetected(EPeak direction, IReadingPacket breakValue, bool breakOnGauge)
    {
        Break = direction;
        Ended.Set();
    }

    public void OnLimitReached(IReadingPacket limitValue, bool limitOnGauge) => Ended.Set();

    public void OnOverloaded() => Ended.Set();

    public void OnTestAutoStopped()
    {
        AutoStopped = true;
        Ended.Set();
    }

    public void OnError(EResponseError error) => Ended.Set();
}
