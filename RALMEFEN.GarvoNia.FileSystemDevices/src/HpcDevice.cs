/*
 * Presents a GarvoNia HPC unit that appears both as a USB HID endpoint and as a removable drive.
 * Commands are framed as bytes and sent through the shared ICommunication. Read pairs each write
 * with a raw read that is parsed into an HpcCommandResponse. Log files are not fetched over HID:
 * the constructor scans the drive's GarvoNia\DataLog folder and turns each CSV header into an
 * HpcLog, and DeleteLog removes matching files from the same folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using NLog;
using RALMEFEN.Communication;
using RALMEFEN.Devices;

namespace RALMEFEN.GarvoNia.FileSystemDevices
{
    public class HpcDevice : DeviceBase
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly HpcConfiguration _hpcConfiguration;
        private readonly string HpcLogFolder = "GarvoNia\\DataLog";

        public override string Type => "HPC";

        public string DirectoryPath { get; }
        public List<HpcLog> Logs { get; }
        public string SerialNumber => _hpcConfiguration.SerialNumber;
        public string FirmwareVersion => _hpcConfiguration.FirmwareVersion;
        public bool DataLoggerEnabled => _hpcConfiguration.DataLoggerEnabled;

        internal ICommunication Communication => _communication;

        public HpcDevice(ICommunication communication) : base(communication)
        {
            // Built first because Name reads its Model and SerialNumber, and it receives this
            // partly constructed device.
            _hpcConfiguration = new HpcConfiguration(this);
            Name = _hpcConfiguration.Model + "-" + _hpcConfiguration.SerialNumber;
            // Reads the log headers from disk once, so Logs is a snapshot taken at construction.
            Logs = GetLogMetadata();

            //for file system device, Name is drive path and also file system name
            DirectoryPath = ((IRemovableDrive) Communication.Connection).FileSystem.Name;
        }

        #region private  methods

        /// <summary>
        /// Frame layout is the command code as a 4-byte int in machine byte order, then the ASCII
        /// text of Data if any, then Environment.NewLine when includeNewLine is set, then one zero
        /// byte. On a little-endian machine, a code of 5 with Data "AB" and no newline gives 05 00
        /// 00 00 41 42 00.
        /// </summary>
        private byte[] CommandToByteArray(ICommand command, bool includeNewLine)
        {
            var dataToWrite = new List<byte>();
            dataToWrite.AddRange(BitConverter.GetBytes((int) command.Command));
            if (command.Data != null) dataToWrite.AddRange(Encoding.ASCII.GetBytes(command.Data.ToString()));
            if (includeNewLine) dataToWrite.AddRange(Encoding.ASCII.GetBytes(Environment.NewLine));
            dataToWrite.Add(0); //adds the command terminator
            return dataToWrite.ToArray();
        }

        internal void AttachDataSources(IAttachedDataSource[] dataSources)
        {
            base.AttachedDataSources = dataSources;
        }
        #endregion
        /// <summary>
        /// The command is written first, then the reply is read as bytes and parsed against the
        /// command that produced it.
        /// </summary>
        public override IResponse Read(ICommand command)
        {
            Write(command);
            var bytes = _communication.Read(-1);
            var response = new HpcCommandResponse(bytes, command);
            response.Parse(bytes);
            return response;
        }

        public override IResponse ReadLine(ICommand command)
        {
            throw new NotSupportedException(); //not applicable for file device.
        }

        public override IDeviceConfiguration ReadConfiguration()
        {
            return _hpcConfiguration;
        }

        public override void Write(ICommand command)
        {
            _communication.Write(CommandToByteArray(command, false));
        }

        public override void WriteLine(ICommand command)
        {
            _communication.Write(CommandToByteArray(command, true));
        }

        public override string Read()
        {
            return _communication.Read();
        }

        /// <summary>
        /// Sends the local clock as a sortable timestamp with no time zone (yyyy-MM-ddTHH:mm:ss),
        /// and goes through Read so the call waits for the device's reply.
        /// </summary>
        public void SyncTime()
        {
            Read(new DeviceCommand {Command = EHpcHidCommand.SetTime, Data = DateTime.Now.ToString("s")});
        }

        /// <summary>
        /// Deletes every CSV in the log folder whose name contains targetLog; an empty string
        /// matches all of them, and a missing folder makes this a no-op.
        /// </summary>
        public void DeleteLog(string targetLog)
        {
            var logFileFolder = Path.Combine(((IRemovableDrive) Communication.Connection).FileSystem.Name, HpcLogFolder);
            if (!Directory.Exists(logFileFolder)) return;
            var fileNames = Directory.EnumerateFiles(logFileFolder, "*" + targetLog + "*.csv");
            foreach (var fileName in fileNames)
            {
                Logger.Info($"Deleting log file {fileName}.");
                File.Delete(fileName);
            }
        }

        /// <summary>
        /// Each header is read by position: a skipped first line, date, sample frequency, an
        /// optional RUN TAG line, the start and end lines, a unit row, one skipped line and a name
        /// row. Any exception while parsing is logged, and the partly filled HpcLog is still added,
        /// so every CSV yields one entry.
        /// </summary>
        private List<HpcLog> GetLogMetadata()
        {
            var logFiles = new List<HpcLog>();
            var logFileFolder = Path.Combine(((IRemovableDrive) Communication.Connection).FileSystem.Name, HpcLogFolder);
            if (!Directory.Exists(logFileFolder)) return logFiles;

            var fileNames = Directory.EnumerateFiles(logFileFolder, "*.csv");
            foreach (var fileName in fileNames)
            {
                var fileInfo = new FileInfo(fileName);
                var hpcLog = new HpcLog {Filename = fileInfo.Name, FilePath = fileInfo.Directory?.FullName};
                try
                {
                    using (var reader = new StreamReader(fileName, Encoding.UTF8))
                    {
                        reader.ReadLine();
                        reader.ReadLine(); //date.
                        reader.ReadLine(); //sample frequency.
                        var readLine = reader.ReadLine();
                        string[] strings;
                        // When the optional tag line is present, its second field is the tag and
                        // the following line becomes the start line.
                        if (readLine.Contains("RUN TAG"))
                        {
                            var tagnameLine = readLine.Split(',');
                            hpcLog.RunTag = tagnameLine[1];
                            readLine = reader.ReadLine();
                        }

                        strings = readLine.Split(',');
                        var startDate = strings[1];
                        // RoundtripKind keeps an explicit offset or Z marker; a value without one
                        // is treated as local time by ToUniversalTime, so both times end up in
                        // UTC.
                        hpcLog.StartTime = DateTime.Parse(startDate, null, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime();

                        readLine = reader.ReadLine();
                        strings = readLine.Split(',');
                        var endTime = strings[1];
                        hpcLog.EndTime = DateTime.Parse(endTime, null, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime();
                        readLine = reader.ReadLine();
                        strings = readLine.Split(',');

                        // Field 0 is a row label, fields 1 to 4 map to sensors 1 to 4, and later
                        // fields are ignored. A unit row of three fields gives maxIndex 2 and sets
                        // only Sensor1Unit and Sensor2Unit.
                        var maxIndex = strings.Length - 1;
                        for (var i = 1; i < maxIndex + 1; i++)
                        {
                            switch (i)
                            {
                                case 1:
                                    hpcLog.Sensor1Unit = strings[1];
                                    break;
                                case 2:
                                    hpcLog.Sensor2Unit = strings[2];
                                    break;
                                case 3:
                                    hpcLog.Sensor3Unit = strings[3];
                                    break;
                                case 4:
                                    hpcLog.Sensor4Unit = strings[4];
                                    break;
                            }
                        }

                        reader.ReadLine();
                        // The name row is indexed with the unit row's count, so it needs at least
                        // as many fields; a shorter row throws, and the catch below logs the file.
                        strings = reader.ReadLine().Split(',');
                        for (var i = 1; i < maxIndex + 1; i++)
                        {
                            switch (i)
                            {
                                case 1:
                                    hpcLog.Sensor1Name = strings[1];
                                    break;
                                case 2:
                                    hpcLog.Sensor2Name = strings[2];
                                    break;
                                case 3:
                                    hpcLog.Sensor3Name = strings[3];
                                    break;
                                case 4:
                                    hpcLog.Sensor4Name = strings[4];
                                    break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Error($"Error while reading file {fileName}. File format may be incorrect. {e}");
                }

                // Added outside the try so that a file with a bad header still appears with its
                // name and path.
                logFiles.Add(hpcLog);
            }
            return logFiles;
        }
    }

    /// <summary>
    /// Header metadata of one CSV log; sensor fields stay null when the file has fewer columns.
    /// </summary>
    public class HpcLog
    {
        public string Filename { get; set; }
        public string FilePath { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public string RunTag { get; set; }
        public string Sensor1Unit { get; set; }
        public string Sensor1Name { get; set; }
        public string Sensor2Unit { get; set; }
        public string Sensor2Name { get; set; }
        public string Sensor3Unit { get; set; }
        public string Sensor3Name { get; set; }
        public string Sensor4Unit { get; set; }
        public string Sensor4Name { get; set; }
    }
}
