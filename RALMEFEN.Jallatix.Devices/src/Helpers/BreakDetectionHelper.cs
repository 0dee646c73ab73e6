/*
 * Detects a specimen break in a stream of reading packets, using the stage drive's first detector
 * when it is an enabled change detector. The detector's data source picks which packet value is
 * watched, and Reset turns its threshold and change settings into fields. HasDetected is called
 * once per packet. It compares the packet with the previous packet, or with the peak so far for a
 * manual percent drop, and reports a break for a large enough drop once the compared value has
 * reached the threshold. Reset clears the stored readings and the drop score, so a new run needs
 * it first.
 */
using NLog;
using RALMEFEN.Jallatix.Devices.Test;
using RALMEFEN.Devices;
using RALMEFEN.Test.Creation;
using RALMEFEN.Test.Common;
using System;
using TypedUnits;
using StandardUnits;

namespace RALMEFEN.Jallatix.Devices.Helpers;

internal class BreakDetectionHelper
{
    private readonly MtmStageMachineDrive _stageMachineDrive;
    private static Logger _logger;
    private bool _isManualPercentDrop;
    private float _breakDetectionPercentile;
    private Amount _absoluteThreshold;
    /// <summary>
    /// Drop score for Delta mode, built up by ProcessSharpDrop; a break needs at least 6.
    /// </summary>
    private int _count;
    private MtmDetectorChange _detectorChange;
    /// <summary>
    /// Picks the watched value from a packet; its absolute value is what gets compared.
    /// </summary>
    private Func<IReadingPacket, Amount> _valueInvoke;
    /// <summary>
    /// Reading that drops are measured against; _breakCompareReadingValue holds its absolute
    /// watched value.
    /// </summary>
    private IReadingPacket _breakCompareReading;
    private Amount _breakCompareReadingValue;
    /// <summary>
    /// Packet from the previous HasDetected call; the next call moves it into the compare slot.
    /// </summary>
    private IReadingPacket _currentReading;

    static BreakDetectionHelper()
    {
        _logger = LogManager.GetCurrentClassLogger();
    }

    public BreakDetectionHelper(MtmStageMachineDrive stageMachineDrive)
    {
        _stageMachineDrive = stageMachineDrive;

        // Only an enabled change detector sets _detectorChange and _valueInvoke; Reset and
        // HasDetected skip their work without it, so a missing or disabled detector never
        // detects.
        var detector = _stageMachineDrive.Detectors[0] as MtmDetectorChange;
        if (detector is { IsEnabled: true })
        {
            _detectorChange = detector;
            DataSource = detector.DataSource;
            switch (DataSource.QuantityType)
            {
                case EQuantity.Length:
                    _valueInvoke = r => r.PrimaryExtension;
                    break;

                case EQuantity.Time:
                    _valueInvoke = r => r.Time;
                    break;

                case EQuantity.Force:
                    _valueInvoke = r => r.PrimaryLoad;
                    break;

                case EQuantity.Torque:
                    _valueInvoke = (r) => r.PrimaryTorque;
                    break;

                default:
                    // Any other quantity type throws, so construction fails for such a detector.
                    throw new ArgumentOutOfRangeException();
            }
        }

        Reset();
    }

    public DataSourceDescriptor DataSource { get; private set; }
    public BreakDetector BreakDetector { get; private set; }
    public IReadingPacket BreakDetectedValue { get; private set; }


    /// <summary>
    /// A manual percent drop keeps the highest absolute value seen, so the drop is measured from
    /// the peak; other modes keep the previous reading. A null packet, as on the first call,
    /// changes nothing.
    /// </summary>
    private void StoreBreakCompareReading(IReadingPacket previousReadingPacket)
    {
        if (previousReadingPacket != null)
        {
            var previousValue = _valueInvoke(previousReadingPacket).Abs();
            if (_isManualPercentDrop)
            {
                if (_breakCompareReadingValue == null || _breakCompareReadingValue.Value < previousValue.Value)
                {
                    _breakCompareReadingValue = previousValue;
                    _breakCompareReading = previousReadingPacket;
                }
            }
            else
            {
                _breakCompareReadingValue = previousValue;
                _breakCompareReading = previousReadingPacket;
            }
        }
    }

    /// <summary>
    /// forceDifference is the current/compare ratio. Up to 0.5 scores 6 and breaks at once; up to
    /// 0.9 scores 3, so two such readings in a row break; up to 0.97 scores 2, so three are needed.
    /// A smaller drop resets the score.
    /// </summary>
    private void ProcessSharpDrop(double forceDifference)
    {
        if (forceDifference <= 0.5) _count += 6;
        else if (forceDifference <= 0.9) _count += 3;
        else if (forceDifference <= 0.97) _count += 2;
        else _count = 0;
    }

    public void Reset()
    {
        if (_detectorChange == null) return;
        // The threshold is converted into the data source's unit so it compares directly with
        // packet values.
        _absoluteThreshold = ((dynamic)_detectorChange.Threshold.Value).ConvertedTo(DataSource.Unit);
        // For non-Delta types ChangeValue is a ratio: a break needs current/compare at or below
        // it. For example, 0.3 with a compare value of 100 needs a reading of 30 or less.
        _breakDetectionPercentile = _detectorChange.ChangeType == MtmDetectorChange.EChangeType.Delta ?
            0.5f : Convert.ToSingle((dynamic)_detectorChange.ChangeValue.Value);

        _isManualPercentDrop = _detectorChange.IsEnabled ==  true &&
            _detectorChange.AutoDetectionEnabled == false &&
            _detectorChange.ChangeType == MtmDetectorChange.EChangeType.PercentDrop;

        BreakDetectedValue = null;
        _breakCompareReadingValue = null;
        _breakCompareReading = null;
        _currentReading = null;
        _count = 0;
        _logger.Trace("Break Detector is attached:{0}:{1}", _detectorChange.ChangeType, _detectorChange.ChangeValue);
    }

    internal bool HasDetected(IReadingPacket readingPacket)
    {
        var detected = false;
        // With auto-detection on, this helper does no work and returns false.
        if (_detectorChange != null && _detectorChange.AutoDetectionEnabled == false)
        {
            StoreBreakCompareReading(_currentReading);
            _currentReading = readingPacket;

            if (_breakCompareReadingValue != null && _currentReading != null)
            {
                var currentValue = _valueInvoke(_currentReading).Abs();
                // Drops count only once the compare value reaches the threshold; a running score
                // keeps the checks going after it falls below.
                if (_breakCompareReadingValue >= _absoluteThreshold || _count > 0)
                {
                    if (currentValue < _breakCompareReadingValue)
                    {
                        var percentDifference = currentValue.Value / _breakCompareReadingValue.Value;

                        _logger.Debug($"Configured {_detectorChange.ChangeType} and Drop calculated = {1 - percentDifference}");

                        if (_detectorChange.ChangeType == MtmDetectorChange.EChangeType.Delta)
                        {
                            ProcessSharpDrop(percentDifference);
                            _logger.Debug($"Break count {_count}");
                            if (_count >= 6)
                            {
                                detected = true;
                            }
                        }
                        else if (percentDifference <= _breakDetectionPercentile)
                        {
                            detected = true;
                        }
                    }
                    else if (currentValue.Value != _breakCompareReadingValue.Value)
                    {
                        _count = 0;
                    }
                }
                else
                {
                    _count = 0;
                }

                if (detected)
                {
                    // Non-manual modes report the reading before the drop; a manual percent drop
                    // reports the reading at which the drop was found.
                    BreakDetectedValue = (_isManualPercentDrop == false) ? _breakCompareReading : _currentReading;
                }
            }
        }

        return detected;
    }
}
