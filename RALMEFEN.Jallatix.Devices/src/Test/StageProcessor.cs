/*
 * Runs one test stage over incoming reading packets and chains stages together. Process tags each
 * packet with its stage. The ref overload follows NextExecutionStageProcessor, which starts as the
 * processor itself and moves to Next once OnCompleted is called, so later packets are passed on to
 * the following stage. OnCompleted also records the last packet and raises Completed; Reset puts
 * execution back on this stage. GetValueInvoker gives stages a function that reads one quantity
 * from a packet.
 */
using System;
using TypedUnits;
using StandardUnits;
using RALMEFEN.Devices;
using RALMEFEN.Test.Creation;

namespace RALMEFEN.Jallatix.Devices.Test;

public class StageProcessor : Interfaces.IMeasurementProcessor
{
    public event EventHandler<IReadingPacket> Completed;

    public IMeasuringDevice MeasuringDevice { get; set; }

    internal IReadingPacket LastReading { get; set; }

    public virtual bool IsEnabled => Stage.IsEnabled;

    public MtmStage Stage { get; }
    public StageProcessor Next { get; protected internal set; }

    protected StageProcessor NextExecutionStageProcessor { get; set; }

    /// <summary>
    /// Force and torque come back as absolute values in the packet's own unit. A null packet yields
    /// zero in a fixed unit: millimetre, second, newton or newton-millimetre. Any other quantity
    /// throws ArgumentOutOfRangeException when the invoker is requested, not when it is called.
    /// </summary>
    protected Func<IReadingPacket, Amount> GetValueInvoker(EQuantity q)
    {
        Func<IReadingPacket, Amount> getvalue = null;
        switch (q)
        {
            case EQuantity.Length:
                getvalue = (r) => r != null ? r.PrimaryExtension : Amount.Zero(LengthUnits.MilliMeter);
                break;
            case EQuantity.Time:
                getvalue = (r) => r != null ? r.Time : Amount.Zero(TimeUnits.Second);
                break;
            case EQuantity.Force:
                getvalue = (r) => r != null ? new Amount(Math.Abs(r.PrimaryLoad.Value), r.PrimaryLoad.Unit) : Amount.Zero(ForceUnits.Newton);
                break;
            case EQuantity.Torque:
                getvalue = (r) => r != null ? new Amount(Math.Abs(r.PrimaryTorque.Value), r.PrimaryTorque.Unit) : Amount.Zero(TorqueUnits.NewtonMillimeter);
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        return getvalue;
    }

    protected void OnCompleted(IReadingPacket readingPacket)
    {
        // Pointing execution at Next makes the next ref Process call pass packets onward. If Next
        // is null, this stage keeps returning its own result.
        NextExecutionStageProcessor = Next;

        ((StagedReadingPacket)readingPacket).CurrentStage = Stage;
        LastReading = readingPacket;

        Completed?.Invoke(this, readingPacket);
    }

    /// <summary>
    /// Packets must be StagedReadingPacket; the cast throws InvalidCastException for any other
    /// IReadingPacket, here and in OnCompleted.
    /// </summary>
    public virtual IReadingPacket Process(IReadingPacket readingPacket)
    {
        ((StagedReadingPacket)readingPacket).CurrentStage = Stage;

        return readingPacket;
    }

    /// <summary>
    /// Recursion walks the chain. With stages A, B and C, once A and B have completed, a packet
    /// given to A is tagged A, then B, then C, and the ref argument ends as C, the stage still
    /// running. The same packet object is passed along, so its final tag belongs to the last stage
    /// visited.
    /// </summary>
    public virtual IReadingPacket Process(IReadingPacket readingPacket, ref StageProcessor nextExecutionStageProcessor)
    {
        var processed = Process(readingPacket);
        nextExecutionStageProcessor = NextExecutionStageProcessor;

        return (nextExecutionStageProcessor is not null) && (nextExecutionStageProcessor != this)
            ? nextExecutionStageProcessor.Process(readingPacket, ref nextExecutionStageProcessor)
            : processed;
    }

    /// <summary>
    /// Rewinds only this stage; the other stages keep their own NextExecutionStageProcessor.
    /// </summary>
    public virtual void Reset() => NextExecutionStageProcessor = this;

    public StageProcessor(MtmStage stage)
    {
        Stage = stage;
        NextExecutionStageProcessor = this;
    }
}
