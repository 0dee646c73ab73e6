/*
 * Holds incoming reading packets in a short buffer, repairs spikes, and then passes the packets to
 * a BlockingCollection consumer. Attach chooses the value ReadingFunc extracts and sets the output
 * collection. Add is then called once per packet, and CompleteAdding flushes what is left. Primary
 * spikes are found with a z-score test over the whole buffer, and extension spikes with a
 * three-point peak or trough test. Once a good packet follows a flagged run, the run is rewritten
 * by linear interpolation. No packet leaves the buffer before the pending flagged indices have
 * been used, which keeps those indices valid.
 */
using NLog;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Devices;
using StandardUnits;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using TypedUnits;

namespace RALMEFEN.Jallatix.Devices.Helpers
{
    internal class ReadingFilter<T> where T : IReadingPacket
    {
        /// <summary>
        /// Packets held back so a later spike can still be repaired. In steady state, the buffer
        /// reaches 6 after Add and one packet is released.
        /// </summary>
        private const int MinBufferSize = 5;
        private const float ZScoreThreshold = 2f; //depends on confidence interval
        private const float PrimaryStDevThreshold = 0.005f; // Static 10Kn is 0.003

        private bool _extensionEnabled;
        /// <summary>
        /// The Readings key treated as the extension channel; every other key except time counts as
        /// primary.
        /// </summary>
        private readonly string _lengthId = 1.ToString();
        /// <summary>
        /// The two trackers record whether the current spurious run included primary or extension
        /// flags, so repair only rewrites the affected channels.
        /// </summary>
        private bool _spuriousPrimaryTracker;
        private bool _spuriousExtensionTracker;
        private readonly List<T> _filter;
        private int _consecutiveSpuriousCount = 0;
        /// <summary>
        /// Buffer positions of flagged packets, kept ascending and free of duplicates by the checks
        /// in Add.
        /// </summary>
        private readonly List<int> _spuriousIndices = new List<int>();
        private BlockingCollection<T> _blockingReadingCollection;
        private static Logger Logger = LogManager.GetCurrentClassLogger();

        internal ReadingFilter()
        {
            _filter = new List<T>();
        }

        internal void Attach(BlockingCollection<T> blockingReadingCollection, 
            Dictionary<int, IExtendedMeasuringDevice> dataSourceMeasuringDeviceMap)
        {
            // Extension checks are enabled only when data source 8 is in the map.
            _extensionEnabled = dataSourceMeasuringDeviceMap.ContainsKey(8);
            var forceAttached = dataSourceMeasuringDeviceMap.FirstOrDefault(p => p.Value.QuantityType == EQuantity.Force).Value != null;
            var torqueAttached = dataSourceMeasuringDeviceMap.FirstOrDefault(p => p.Value.QuantityType == EQuantity.Torque).Value != null;

            // When neither force nor torque is attached, ReadingFunc keeps its previous value.
            if (_extensionEnabled)
            {
                if (forceAttached)
                {
                    ReadingFunc = p => new DoubleTuple(Math.Abs(p.PrimaryLoad.Value), p.PrimaryExtension.Value);
                }
                else if (torqueAttached)
                {
                    ReadingFunc = p => new DoubleTuple(Math.Abs(p.PrimaryTorque.Value), p.PrimaryExtension.Value);
                }
            }
            else
            {
                if (forceAttached)
                {
                    ReadingFunc = p => new DoubleTuple(Math.Abs(p.PrimaryLoad.Value), 0);
                }
                else if (torqueAttached)
                {
                    ReadingFunc = p => new DoubleTuple(Math.Abs(p.PrimaryTorque.Value), 0);
                }
            }

            _blockingReadingCollection = blockingReadingCollection;
            // Only the buffer is cleared; Reset also clears the spurious indices, the count and
            // the trackers.
            _filter.Clear();

            Logger.Debug($"Filter attached for Force:{forceAttached}, Torque:{torqueAttached}, Extension: {_extensionEnabled}");
        }

        internal void Reset()
        {
            _filter.Clear();
            _spuriousIndices.Clear();
            _consecutiveSpuriousCount = 0;
            _spuriousPrimaryTracker = false;
            _spuriousExtensionTracker = false;
        }

        /// <summary>
        /// Rewrites the flagged packets between the good packet before the run and the packet after
        /// it, and returns the index of that following packet. Example: flags at 3 and 4 give
        /// before 2, after 5 and span 3, so values 10 and 16 turn them into 12 (progress 1/3) and
        /// 14 (2/3). Returns 0 without changes when the list is empty or either neighbour lies
        /// outside the buffer.
        /// </summary>
        private int InterpolateSpuriousReadings(List<T> packets, List<int> spuriousIndices, bool primaryOnly, bool extensionOnly)
        {
            if (spuriousIndices.Count == 0)
                return 0;

            var firstSpuriousIndex = spuriousIndices.First();
            var lastSpuriousIndex = spuriousIndices.Last();

            var beforeIndex = firstSpuriousIndex - 1;
            var afterIndex = lastSpuriousIndex + 1;

            if (beforeIndex < 0 || afterIndex >= packets.Count)
                return 0;

            var beforeReading = packets[beforeIndex];
            var afterReading = packets[afterIndex];
            var totalSpan = lastSpuriousIndex - firstSpuriousIndex + 2;

            for (int i = 0; i < spuriousIndices.Count; i++)
            {
                var currentIndex = spuriousIndices[i];
                var readings = packets[currentIndex].Readings;
                var progress = (double)(currentIndex - beforeIndex) / totalSpan;

                foreach (var key in readings.Keys)
                {
                    if (key == MeasurementBase.TimeIdentifier)
                        continue;

                    // The extension channel is rewritten only for extension runs, and all other
                    // non-time channels only for primary runs.
                    if (key == _lengthId)
                    {
                        if (extensionOnly)
                            readings[key] = beforeReading.Readings[key] + (afterReading.Readings[key] - beforeReading.Readings[key]) * progress;
                    }
                    else
                    {
                        if (primaryOnly)
                            readings[key] = beforeReading.Readings[key] + (afterReading.Readings[key] - beforeReading.Readings[key]) * progress;
                    }
                }
            }

            Logger.Debug($"Interpolated {spuriousIndices.Count} consecutive spurious readings (primary:{primaryOnly}, extension:{extensionOnly})");
            return afterIndex;
        }

        /// <summary>
        /// True when the middle value is above both neighbours and the third is not below the
        /// first.
        /// </summary>
        private bool HasQuickPeak(Amount reading1, Amount reading2, Amount reading3)
        {
            return reading1 < reading2 && reading2 > reading3 && reading3 >= reading1;
        }

        /// <summary>
        /// The mirror test: the middle value dips below both neighbours, again with the third not
        /// below the first.
        /// </summary>
        private bool HasQuickTrough(Amount reading1, Amount reading2, Amount reading3)
        {
            return reading1 > reading2 && reading2 < reading3 && reading3 >= reading1;
        }

        private void HasQuickPeak(DoubleTuple reading1, DoubleTuple reading2, DoubleTuple reading3, out bool forcePeak, out bool extensionPeak)
        {
            forcePeak = reading1.Item1 < reading2.Item1 && reading2.Item1 > reading3.Item1;
            extensionPeak = reading1.Item2 < reading2.Item2 && reading2.Item2 > reading3.Item2;
        }

        private void HasQuickTrough(DoubleTuple reading1, DoubleTuple reading2, DoubleTuple reading3, out bool forceTrough, out bool extensionTrough)
        {
            forceTrough = reading1.Item1 > reading2.Item1 && reading2.Item1 < reading3.Item1;
            extensionTrough = reading1.Item2 > reading2.Item2 && reading2.Item2 < reading3.Item2;
        }

        /// <summary>
        /// Calculate the Standard Deviation
        /// </summary>
        private static double CalculateStandardDeviation(List<T> data, Func<T, double> function)
        {
            var mean = data.Average(function);
            // Population formula, dividing by Count. Example: values 1, 2, 3 have mean 2 and
            // squared deviations summing to 2, so the root of 2/3 gives about 0.816.
            return Math.Sqrt(data.Sum(x => Math.Pow(function(x) - mean, 2)) / data.Count);
        }

        //https://www.geeksforgeeks.org/how-to-remove-outliers-from-data-using-the-z-score-in-python/
        private bool IsSpuriousReading(List<T> data, T lastReading, Func<T, double> function, float stdDevThreshold)
        {
            try//Index could be outside of range. This is a workaround for handling it.
            {
                var mean = data.Average(function);
                var standardDeviation = CalculateStandardDeviation(data, function);

                // The tested packet is part of data, so one outlier among N values reaches a
                // z-score of at most sqrt(N - 1). Exceeding 2 therefore needs at least 6 packets,
                // which the steady-state buffer provides. A deviation of 0 gives NaN here, and the
                // comparison is then false.
                if (Math.Abs((function(lastReading) - mean) / standardDeviation) > ZScoreThreshold &&
                    Math.Abs(standardDeviation) > stdDevThreshold)
                    return true;
            }
            catch (System.Exception) { }

            return false;
        }

        internal void Add(T reading)
        {
            _filter.Add(reading);

            var length = _filter.Count;
            var isSpuriousExtension = false;
            var isSpuriousPrimary = false;

            if (_extensionEnabled && length >= 3)
            {
                // The three-point test judges the packet before the newest one, so an extension
                // spike is flagged one Add late, at index length - 2.
                var spuriousExtension1 = _filter[length - 3].PrimaryExtension.Abs();
                var spuriousExtension2 = _filter[length - 2].PrimaryExtension.Abs();
                var spuriousExtension3 = _filter[length - 1].PrimaryExtension.Abs();

                isSpuriousExtension = HasQuickPeak(spuriousExtension1, spuriousExtension2, spuriousExtension3) ||
                                      HasQuickTrough(spuriousExtension1, spuriousExtension2, spuriousExtension3);
            }

            // Tests Item1 of ReadingFunc, the absolute load or torque, whether or not extension is
            // enabled.
            isSpuriousPrimary = IsSpuriousReading(_filter, reading, p => ReadingFunc.Invoke(p).Item1, PrimaryStDevThreshold);

            if (isSpuriousPrimary || isSpuriousExtension)
            {
                _consecutiveSpuriousCount++;
                // Contains avoids listing a packet twice when the previous Add already flagged it
                // as a primary spike.
                if (isSpuriousExtension && !_spuriousIndices.Contains(length - 2))
                    _spuriousIndices.Add(length - 2);
                if (isSpuriousPrimary)
                    _spuriousIndices.Add(length - 1);
                Logger.Debug($"Spurious reading detected at index {length - 1}, consecutive count: {_consecutiveSpuriousCount}");
            }
            else if (_consecutiveSpuriousCount > 0)
            {
                Logger.Debug($"Valid reading found after {_consecutiveSpuriousCount} consecutive spurious readings");

                // The current packet is good, so it becomes the right neighbour of the run. Both
                // current flags are false in this branch, so the trackers alone choose the
                // channels.
                var lastValidIndex = InterpolateSpuriousReadings(_filter, _spuriousIndices,
                    _spuriousPrimaryTracker || isSpuriousPrimary,
                    _spuriousExtensionTracker || isSpuriousExtension);

                if (lastValidIndex > 0)
                {
                    // Releases only what lies more than MinBufferSize before the good packet.
                    // Example: flags at 6 and 7 give afterIndex 8, so 3 packets are released. If
                    // interpolation returned 0, nothing is released, the flags are cleared below,
                    // and the run stays as recorded.
                    var normalToRelease = lastValidIndex - MinBufferSize;
                    if (normalToRelease > 0)
                    {
                        for (int i = 0; i < normalToRelease; i++)
                        {
                            _blockingReadingCollection.Add(AsciiDataSimulation.GetAndRemove(_filter, 0));
                        }
                        Logger.Debug($"Released {normalToRelease} readings after interpolation");
                    }
                }

                _spuriousIndices.Clear();
                _consecutiveSpuriousCount = 0;
            }
            else if (length > MinBufferSize && _spuriousIndices.Count == 0)
            {
                // Normal path: with no pending flags and more than MinBufferSize packets, one
                // packet from the front goes to the consumer on each Add.
                _blockingReadingCollection.Add(AsciiDataSimulation.GetAndRemove(_filter, 0));
            }

            // A tracker stays set while the run continues and drops once the count is back to 0,
            // unless this packet was flagged.
            _spuriousPrimaryTracker = isSpuriousPrimary || (_consecutiveSpuriousCount > 0 && _spuriousPrimaryTracker);
            _spuriousExtensionTracker = isSpuriousExtension || (_consecutiveSpuriousCount > 0 && _spuriousExtensionTracker);
        }

        /// <summary>
        /// To handle remaining readings when the recording is cancelled
        /// </summary>
        internal void CompleteAdding()
        {
            // If the collection is already closed, the buffered packets are discarded without
            // being added.
            if (!_blockingReadingCollection.IsAddingCompleted)
            {
                if (_spuriousIndices.Count > 0)
                {
                    Logger.Debug($"CompleteAdding: Resolving {_spuriousIndices.Count} pending spurious readings");

                    // No packet follows the run, so each flagged packet takes the values of the
                    // last good packet before it instead of an interpolated value.
                    var validIndex = _spuriousIndices.First() - 1;
                    if (validIndex >= 0)
                    {
                        var validReading = _filter[validIndex];
                        foreach (var spuriousIndex in _spuriousIndices)
                        {
                            var readings = _filter[spuriousIndex].Readings;
                            foreach (var key in readings.Keys)
                            {
                                if (key == MeasurementBase.TimeIdentifier)
                                    continue;

                                if (key == _lengthId)
                                {
                                    if (_spuriousExtensionTracker)
                                        readings[key] = validReading.Readings[key];
                                }
                                else
                                {
                                    if (_spuriousPrimaryTracker)
                                        readings[key] = validReading.Readings[key];
                                }
                            }
                        }

                        Logger.Debug($"Copied last valid reading to {_spuriousIndices.Count} spurious readings");
                    }
                    else
                    {
                        Logger.Warn("Cannot correct spurious readings: no valid reading available before them");
                    }

                    _spuriousIndices.Clear();
                    _consecutiveSpuriousCount = 0;
                }

                // Every remaining packet, repaired or not, is handed to the consumer in buffer
                // order; the collection itself is not marked complete here.
                foreach (var item in _filter)
                {
                    _blockingReadingCollection.Add(item);
                }
            }
            _filter.Clear();
        }

        /// <summary>
        /// Static, so it is shared by every ReadingFilter with the same T, and Attach on any of
        /// them replaces it for all.
        /// </summary>
        internal static Func<T, DoubleTuple> ReadingFunc { get; set; } = p => new DoubleTuple(Math.Abs(p.PrimaryLoad.Value), p.PrimaryExtension.Value);
    }
}
