/*
 * Replays recorded readings from comma-separated text files in a folder as gauge reading packets.
 * SetParameters must run first: it lists the folder's files and builds one parser per data source
 * entry, so column i of each line is read with the unit of the i-th entry. Prepare then takes the
 * next file off the list, refilling the list from the folder when it is empty and Repeat is set.
 * Each call to GetNextReading turns one line of that file into a packet until the file ends.
 */
using System.Globalization;
using StandardUnits;
using RALMEFEN.Jallatix.Devices.Helpers;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Devices;
using TypedUnits;

namespace RALMEFEN.Jallatix.Devices
{
    public class AsciiDataSimulation : IDataSimulation<IReadingPacket>
    {
        private readonly ExtendedMeasuringDeviceBase _deviceBase;
        private readonly List<Action<string[], int, AsciiGaugeResponse>> _dataSimulationFunc;
        private readonly List<Unit> _unitList;
        private List<string>? _simulationFiles = null;
        private StreamReader? _reader = null;

        /// <summary>
        /// Throws until SetParameters has loaded the file list.
        /// </summary>
        public bool IsCompleted => !_simulationFiles.Any();

        public string FolderPath { get; private set; }

        internal IExtendedMeasuringDevice? MeasuringDevice { get; set; }

        private void LoadFiles()
        {
            _simulationFiles = Directory.GetFiles(FolderPath).ToList();
        }

        public IReadingPacket GetNextReading()
        {
            if (_reader != null)
            {
                if (!_reader.EndOfStream)
                {
                    // Empty fields are kept, so every value stays in its own column. A short line or a
                    // blank field throws and marks the whole reading as Invalid.
                    var readings = _reader!.ReadLine()!.Split(",");
                    var gaugeReading = new AsciiGaugeResponse(MeasuringDevice!.DataSourceDescriptorId, true)
                    {
                        Tag = true
                    };
                    var index = 0;
                    try
                    {
                        foreach (var functions in _dataSimulationFunc)
                        {
                            functions(readings, index, gaugeReading);
                            index++;
                        }
                    }
                    catch
                    {
                        gaugeReading.Error = EResponseError.Invalid;
                    }

                    return gaugeReading;
                }

                // The end of a file is signalled by an exception. The gauge reader's collection
                // loop treats EndOfStreamException as an automatic stop.
                throw new EndOfStreamException();
            }

            throw new FileNotFoundException();
        }

        public void Prepare()
        {
            // Once every file has been taken, Repeat decides whether the folder is listed again or
            // Prepare leaves the current reader in place.
            if (!_simulationFiles.Any() && Repeat)
            {
                LoadFiles();
            }

            if (_simulationFiles.Any())
            {
                // Files are taken in the order Directory.GetFiles returned them, which is not
                // guaranteed to be sorted.
                var file = GetAndRemove(_simulationFiles, 0);
                _reader = new StreamReader(file);
            }
        }

        public static T GetAndRemove<T>(IList<T> list, int index)
        {
            lock (list)
            {
                var uploadFile = list[index];
                list.RemoveAt(index);
                return uploadFile;
            }
        }

        public void SetParameters(object data, IReadOnlyDictionary<string, Unit> dataSourceUnitPair)
        {
            // Clearing both lists first keeps parser positions and unit positions aligned when
            // parameters are set again.
            _dataSimulationFunc.Clear();
            _unitList.Clear();
            FolderPath = data.ToString();
            if (Directory.Exists(FolderPath))
            {
                LoadFiles();
                foreach (var pair in dataSourceUnitPair)
                {
                    if (pair.Value.UnitType == TimeUnits.Second.UnitType)
                    {
                        // Time columns are converted to milliseconds and stored under the time
                        // identifier, so "1.5" in seconds becomes 1500 ms. Add throws if there is
                        // a second time column, which marks the reading Invalid.
                        _dataSimulationFunc.Add((readings, index, gaugeReading) =>
                        {
                            gaugeReading.Readings.Add(MeasurementBase.TimeIdentifier, new Amount((float)Convert.ToDecimal(readings[index], CultureInfo.InvariantCulture), _unitList[index]).ConvertedTo(TimeUnits.MilliSecond));
                        });
                    }
                    else
                    {
                        // The descriptor id is resolved once here, not once per line.
                        var dsId = _deviceBase.GetDataSourceDescriptorId(pair.Value);
                        _dataSimulationFunc.Add((readings, index, gaugeReading) =>
                        {
                            gaugeReading.Readings[dsId] = new Amount(Convert.ToSingle(Convert.ToDecimal(readings[index], CultureInfo.InvariantCulture)), _unitList[index]);
                        });
                    }

                    // The unit is added after its parser, at the same position, so the parser's
                    // index finds this unit when it runs later.
                    _unitList.Add(pair.Value);
                }
            }
            else
            {
                throw new DirectoryNotFoundException(FolderPath);
            }
        }

        public bool Repeat { get; set; } = true;

        public AsciiDataSimulation(ExtendedMeasuringDeviceBase deviceBase)
        {
            _deviceBase = deviceBase;
            _dataSimulationFunc = new List<Action<string[], int, AsciiGaugeResponse>>();
            _unitList = new List<Unit>();
        }
    }
}
