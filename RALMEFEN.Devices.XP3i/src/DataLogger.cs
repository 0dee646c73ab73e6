/*
 * Keeps a local folder of log files for each device in step with the data logs stored on that
 * device, using the shared command channel in CommonDeviceCommunication. LogMetaData reads the
 * metadata listing and builds one XP3iLog with a hash for each named run. It also creates an empty
 * placeholder file for each run. WriteLogDataToFile and WriteLogDataToAllFiles later fill those
 * placeholders, and a file that is still zero bytes long counts as not yet downloaded. The delete
 * methods remove logs on the device and locally, and the enable/disable methods switch logging
 * using a hash of the serial number and model name, then adjust the stored model names to match.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CsvHelper;
using CsvHelper.Configuration;
using NLog;
using ServiceStack;
using RALMEFEN.Communication;
using RALMEFEN.Devices.XP3i.Commands;
using RALMEFEN.Devices.XP3i.Models;

namespace RALMEFEN.Devices.XP3i
{
    public class DataLogger
    {
        private readonly ICommunication _communication;
        /// <summary>
        /// Root of all local log folders, a fixed path under the machine-wide application data
        /// folder. Every method here joins it with the serial number, so each device gets its own
        /// subfolder and log files sit one level below that.
        /// </summary>
        private string XP3iLogFolderPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            @"CYRIVIK, Inc\RALMEFEN Device Agent", @"XP3i\DataLog");
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Shared wrapper that serialises command and response exchanges with the device; every
        /// device read in this class goes through it, and each CommandHandler created here is given
        /// it too.
        /// </summary>
        private readonly CommonDeviceCommunication _commonDeviceCommunication;

        public DataLogger(ICommunication communication, CommonDeviceCommunication commonDeviceCommunication)
        {
            _communication = communication;
            _commonDeviceCommunication = commonDeviceCommunication;
        }

        /// <summary>
        /// Directory.CreateDirectory does nothing for a folder that already exists, so repeated
        /// metadata reads reuse the same folder. The out path is set before the try, so the caller
        /// gets it even when creation fails and false is returned.
        /// </summary>
        private bool CreateDirectory(string serialNumber, out string directoryPath)
        {
            directoryPath = Path.Combine(XP3iLogFolderPath, serialNumber);
            try
            {
                Logger.Info("Creating directory " + directoryPath);
                Directory.CreateDirectory(directoryPath);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Guards every local file operation against log names that lead out of the device folder.
        /// Both paths are made absolute, and the root gets exactly one trailing separator, so a
        /// sibling such as ...\SN1X does not count as inside ...\SN1, and a path equal to the
        /// folder itself is rejected. Example: folder C:\L\SN1 and path C:\L\SN1\..\x resolve to
        /// C:\L\SN1\ and C:\L\x, so the result is false. Case is ignored.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            var root = Path.GetFullPath(folder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// directory path op name of all files on device
        /// </summary>
        private void CreateFilesInDirectory(List<XP3iLog> logs, string directory)
        {
            // The try wraps the whole loop, so an exception on one log skips every log after it.
            try
            {
                Logger.Info("Creating files for directory");
                foreach (var log in logs)
                {
                    // A null name becomes empty, which makes filePath the folder itself, and
                    // IsInsideFolder then rejects it. A rooted name replaces the directory in
                    // Path.Combine and is rejected unless it lands inside the folder.
                    var filePath = Path.Combine(directory, log.Name ?? string.Empty);
                    if (!IsInsideFolder(directory, filePath))
                    {
                        Logger.Warn($"Log name {log.Name} does not resolve to a file in {directory}. Will not create file for this run.");
                        continue;
                    }

                    var fileInfo = new FileInfo(filePath);
                    if (!fileInfo.Exists)
                    {
                        // Opening in append mode and disposing at once creates a zero-length file.
                        // Existing files are left untouched, so data already downloaded survives a
                        // new metadata read, and zero length marks a log as still to download.
                        using (new StreamWriter(fileInfo.FullName, true)) { }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        /// <summary>
        /// Downloads one log into its placeholder through
        /// CommandHandler.GetSingleDataLoggerFileContent and writes it only when the result's
        /// ErrorMessage is empty; any exception is logged and gives false.
        /// </summary>
        public bool WriteLogDataToFile(ICommunication communication, string serialNumber, string fileName)
        {
            try
            {
                string logFile = Path.Combine(XP3iLogFolderPath, serialNumber, fileName);
                if (!IsInsideFolder(Path.Combine(XP3iLogFolderPath, serialNumber), logFile))
                {
                    Logger.Error($"Log name {fileName} does not resolve to a file in the log folder.");
                    return false;
                }

                // A non-empty file counts as already downloaded and the device is not asked again.
                // A missing file makes FileInfo.Length throw FileNotFoundException, which ends in
                // the catch and returns false.
                if (new FileInfo(logFile).Length != 0)
                {
                    Logger.Info($"{logFile} has already been downloaded before.");
                    return true;
                }
                Logger.Info($"Downloading log:{logFile}");
                var commandHandler = new CommandHandler(communication, _commonDeviceCommunication);
                var dataLoggerFile = commandHandler.GetSingleDataLoggerFileContent(fileName);
                if (string.IsNullOrEmpty(dataLoggerFile.ErrorMessage))
                {
                    CsvWriter(dataLoggerFile.FileData, logFile);
                    return true;
                }

                Logger.Error(
                    $"Could not populate csv file.Error with file:{fileName},error:{dataLoggerFile.ErrorMessage}");
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }

            return false;
        }

        /// <summary>
        /// Writes the whole text as the only field of a single record, with no header and no
        /// quoting, so commas and line breaks in the device data reach the file as they are;
        /// InjectionOptions.Strip applies CsvHelper's injection stripping to that field.
        /// StreamWriter opened without append overwrites the file, and the CsvWriter disposes it
        /// because leaveOpen is false.
        /// </summary>
        private void CsvWriter(string data, string logPath)
        {
            var dataLoggerFile = new List<CsvDataLoggerFileFormatter> { new CsvDataLoggerFileFormatter { Data = data } };
            var csvConfiguration = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                HasHeaderRecord = false,
                ShouldQuote = (field) => false,
                InjectionOptions = InjectionOptions.Strip
            };
            using (var writer = new CsvWriter(new StreamWriter(logPath), csvConfiguration, false))
            {
                writer.WriteRecords(dataLoggerFile);
            }
        }

        /// <summary>
        /// Writes the actual log data to the proper log file 
        /// </summary>
        /// <returns>Number of logs downloaded</returns>
        public (int countOfLogsDownloaded, List<LogDownloaded> logsDownloaded) WriteLogDataToAllFiles(string serialNumber, List<string> logNames)
        {
            int countOfLogsDownloaded = 0;
            var logsProcessed = new List<LogDownloaded>();
            try
            {
                var command = "?ADL";
                Logger.Info($"Getting all data for logs using command:{command}. SN:{serialNumber}");
                // ?ADL returns every log's data in one reply. It is read in raw chunks rather than
                // lines until "End of Directory" appears. Each read may take up to 360000 ms,
                // after a 1000 ms pause before the first read; the trailing positional 1000 is
                // waitBeforeReading. An empty reply yields no blocks and a count of 0.
                var commandResponse = _commonDeviceCommunication.SendCommandToDeviceWithMultiLineResponse(
                    command, new List<string> { "End of Directory" }, readByLines: false, timeoutSafety: 360000,
                    1000).Replace("End of Directory.", string.Empty);

                // Splits on the "A,1" marker that comes before each log's data, and drops empty
                // pieces. Example: "A,1aaa A,1bbb " gives ["aaa ", "bbb "].
                var logData = commandResponse.Split(new string[] { "A,1" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                // Names and blocks are paired by position, so logNames must be in the device's
                // order, and Zip stops at the shorter list, dropping surplus names or blocks. A
                // repeated name makes ToDictionary throw, which the catch reports as -1.
                // Continuing the example, names ["f1","f2"] map f1 to "aaa " and f2 to "bbb ".
                var downloadedLogs = logNames.Zip(logData, (logName, logData) => new { logName, logData }).ToDictionary(pair => pair.logName, pair=> pair.logData);

                foreach (KeyValuePair<string, string> log in downloadedLogs)
                {
                    string logPath = Path.Combine(XP3iLogFolderPath, serialNumber, log.Key);
                    // Data is written only into a placeholder that already exists, as created by
                    // LogMetaData. A missing or out-of-folder path is recorded as not downloaded
                    // rather than creating a new file.
                    if (!IsInsideFolder(Path.Combine(XP3iLogFolderPath, serialNumber), logPath) || !logPath.FileExists())
                    {
                        logsProcessed.Add(new LogDownloaded
                        {
                            LogName = log.Key,
                            Downloaded = false,
                        });
                        Logger.Error($"{logPath} does not exist. Can't write to file.");
                        continue;
                    }

                    CsvWriter(log.Value, logPath);
                    logsProcessed.Add(new LogDownloaded
                    {
                        LogName = log.Key,
                        Downloaded = true,
                    });
                    countOfLogsDownloaded++;
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
                // -1 marks the whole batch as failed; logsProcessed still holds the entries added
                // before the exception.
                countOfLogsDownloaded = -1;
            }
            return (countOfLogsDownloaded, logsProcessed);
        }

        public List<XP3iLog> LogMetaData(ICommunication communication, string serialNumber)
        {
            var metaData = "";
            try
            {
                var log = new List<XP3iLog>();
                var errorMessage = "";
                Logger.Info("Reading logs metadata");
                // ?DLD lists metadata for all logs. Reading stops at either the failure text or
                // the end marker, in raw chunks of up to 60000 ms per read after a 1000 ms pause.
                // skipLogResponse keeps the long reply out of the info log, but it still appears
                // in the error messages below.
                metaData = _commonDeviceCommunication.SendCommandToDeviceWithMultiLineResponse(
                        "?DLD", new List<string> { "Issue opening the file", "End of MetaData files." },
                        readByLines: false, timeoutSafety: 60000, waitBeforeReading: 1000, skipLogResponse: true);

                // An empty reply, for example a read that got no data, gives an empty list rather
                // than an error entry.
                if (metaData.IsNullOrEmpty())
                {
                    return log;
                }
                if (metaData.Contains("Issue opening the file"))
                {
                    errorMessage = $"There was an issue getting meta data with command ?DLD. There are likely no runs on the device.MetaData response:{metaData}";
                    Logger.Error(errorMessage);
                    // Errors come back as a one-element list whose XP3iLog carries only
                    // ErrorMessage, so callers must check that field before treating entries as
                    // logs.
                    return new List<XP3iLog> { new XP3iLog() { ErrorMessage = errorMessage } };
                }

                // A reply that opens with the end marker has no metadata block before it, so the
                // device holds no logs.
                if (metaData.StartsWith("End of MetaData files."))
                {
                    errorMessage = $"There are no logs on the device.MetaData response:{metaData}";
                    Logger.Error(errorMessage);
                    return new List<XP3iLog> { new XP3iLog() { ErrorMessage = errorMessage } };
                }

                // Blocks are separated by the tilde line, and the piece holding the end marker is
                // dropped.
                var metaDataEachLog = metaData.Split(new string[] { "~~~~~~~~~~~~~~~~~~~" }, StringSplitOptions.None).Where(x => x.Contains("End of MetaData files") == false).ToList();
                foreach (var meta in metaDataEachLog)
                {
                    var log1 = new XP3iLog();
                    // Lines are split on '\n' only; a trailing '\r' is removed by the Trim calls
                    // below.
                    var lines = meta.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var line in lines)
                    {
                        // The first matching branch wins, tested in the order Filename, Start:,
                        // End:, Type, Recording Interval:, Run Tags, Number of Samples, Size. Most
                        // tests use Contains, so a line holding an earlier keyword never reaches a
                        // later branch. Lines that match none are ignored.
                        if (line.StartsWith("Filename"))
                        {
                            log1.Name = line.Replace("Filename:", string.Empty).Trim();
                        }
                        else if (line.Contains("Start:"))
                        {
                            var startDateAndTime = line.Replace("Start:", string.Empty).Trim();
                            // DateTimeParser never throws. An empty value gives the current time,
                            // an unparseable one gives DateTime.MaxValue, and its error text is
                            // discarded here.
                            log1.StartTime = DateTimeParser(startDateAndTime, out _);
                        }
                        else if (line.Contains("End:"))
                        {
                            var endDateAndTime = line.Replace("End:", string.Empty).Trim();
                            log1.EndTime = DateTimeParser(endDateAndTime, out _);
                        }
                        else if (line.Contains("Type"))
                        {
                            log1.LogType = line.Replace("Type:", string.Empty).Trim();
                        }
                        else if (line.Contains("Recording Interval:"))
                        {
                            // Convert.ToInt32 throws on non-numeric text, which ends the whole
                            // metadata read in the catch with a single error entry; the same holds
                            // for the sample count and size.
                            log1.RecordingInterval = Convert.ToInt32(line.Replace("Recording Interval:", string.Empty).Trim());
                        }
                        else if (line.Contains("Run Tags"))
                        {
                            log1.RunTags = line.Replace("Run Tags:", string.Empty).Trim();
                        }
                        else if (line.Contains("Number of Samples"))
                        {
                            log1.NumberOfSamples = Convert.ToInt32(line.Replace("Number of Samples:", string.Empty).Trim());
                        }
                        else if (line.Contains("Size"))
                        {
                            log1.Size = Convert.ToInt32(line.Replace("Size:", string.Empty).Trim());
                        }
                    }

                    // A block with no Filename line, such as an empty block, produces no entry and
                    // no file.
                    if (log1.Name.IsNullOrEmpty())
                    {
                        Logger.Warn("Log name is empty. Will not create file for this run.");
                        continue;
                    }

                    var hasher = new Hash();
                    // The hash uses this log's EndTime and Size plus the serial number, so those
                    // fields must be filled before this call.
                    log1.HashInfo = hasher.MakeHash(new LogDataToHash
                    {
                        SerialNumber = serialNumber,
                        Log = log1,
                    });

                    log.Add(log1);
                }

                // errorMessage is still empty here because every error case returned earlier, so
                // this runs whenever at least one log was parsed.
                if (log.Any() && StringExtensions.IsNullOrEmpty(errorMessage))
                {
                    var root = Path.Combine(XP3iLogFolderPath, serialNumber);
                    bool success = CreateDirectory(serialNumber, out var path);
                    CreateFilesInDirectory(log, path);
                    if (success)
                    {
                        // A log's Path is set from any file whose name contains the log name. All
                        // files here share one folder, so Path is the device folder, not the file.
                        // Logs with no matching file keep Path unset.
                        foreach (var file in Directory.EnumerateFiles(root))
                        {
                            var fileInfo = new FileInfo(file);
                            foreach (var logObject in log.Where(logs =>
                                         logs.Name != null && fileInfo.Name.Contains(logs.Name)))
                            {
                                logObject.Path = fileInfo.Directory?.FullName;
                            }
                        }
                    }
                }

                Logger.Info("Total logs on device:{0}", log.Count);
                return log;
            }
            catch (Exception e)
            {
                // Any exception, parse failures included, returns the raw metadata inside a single
                // error entry.
                var errorMessage =
                    $"Error while reading file. File format may be incorrect. MetaData response:{metaData}. {e}";
                Logger.Error(e, errorMessage);
                return new List<XP3iLog> { new XP3iLog() { ErrorMessage = errorMessage } };
            }
        }

        /// <summary>
        /// Parses device timestamps in the pattern yyyy-M-dd H:m after turning every 'T' into a
        /// space; anything else falls back to DateTime.Parse. Both parses use the current culture.
        /// Empty input returns DateTime.Now and a failed parse returns DateTime.MaxValue, each with
        /// errorParsingDate set; on success errorParsingDate is empty.
        /// </summary>
        public static DateTime DateTimeParser(string fullDateTime, out string errorParsingDate)
        {
            try
            {
                if (string.IsNullOrEmpty(fullDateTime))
                {
                    errorParsingDate = "Log date is an empty string returning now date";
                    Logger.Error(errorParsingDate);
                    return DateTime.Now;
                }

                if (fullDateTime.Contains("T"))
                {
                    fullDateTime = fullDateTime.Replace("T", " ");
                }

                errorParsingDate = "";
                if (DateTime.TryParseExact(fullDateTime, "yyyy-M-dd H:m", DateTimeFormatInfo.CurrentInfo,
                        DateTimeStyles.None, out var dateValue))
                {
                    return dateValue;
                }
                else
                {
                    return DateTime.Parse(fullDateTime);
                }
            }
            catch (Exception e)
            {
                errorParsingDate = "Failed parsing date:" + fullDateTime;
                Logger.Error($"{errorParsingDate}, {e}");
                return DateTime.MaxValue;
            }
        }

        public bool DeleteSingleLogFile(ICommunication communication, string fileName, string serialNumber, out string errorMessage)
        {
            bool isDeleted = false;
            try
            {
                var pathToRun = Path.Combine(XP3iLogFolderPath, serialNumber);
                var path = Path.Combine(pathToRun, fileName);
                if (!IsInsideFolder(pathToRun, path))
                {
                    errorMessage = "Failed to delete file.File " + fileName + " is not in folder:" + pathToRun;
                    Logger.Error(errorMessage);
                    return false;
                }

                // The device is asked to delete only when the local copy exists, so a log that was
                // never downloaded locally cannot be deleted through this method.
                if (File.Exists(path))
                {
                    // Read in raw chunks until "Error" or the success text appears, after a 1000
                    // ms pause. timeoutSafety 0 means each read gets the default 1000 ms.
                    var deleteResponse = _commonDeviceCommunication.SendCommandToDeviceWithMultiLineResponse(
                        command: "!DDF" + fileName,
                        endOfContentIndicators: new List<string>() { "Error", "Deleted datalogger file" },
                        false, 0, 1000);

                    // An exact P,0 reply means the setting is locked, and false is returned
                    // without deleting anything locally.
                    if (deleteResponse.Equals("P,0"))
                    {
                        errorMessage = "Response: P,0. This setting is locked";
                        return false;
                    }

                    // Any reply containing "Deleted" counts as success, so the local file is
                    // removed only after the device confirms. A folder left with no files is
                    // removed too; LogMetaData creates it again when needed.
                    if (deleteResponse.Contains("Deleted datalogger file") || deleteResponse.Contains("Deleted"))
                    {
                        File.Delete(path);
                        Logger.Info("Deleted log " + fileName + ".");
                        errorMessage = "";
                        isDeleted = true;
                        //Delete folder if empty
                        if (!Directory.EnumerateFiles(pathToRun).Any())
                        {
                            Logger.Info("There are no files in " + pathToRun + ". Deleting directory.");
                            Directory.Delete(pathToRun, recursive: true);
                        }
                    }
                    else
                    {
                        errorMessage = "Could not delete file at path:" + path + ". response:" + deleteResponse;
                        Logger.Error(errorMessage);
                    }
                }
                else
                {
                    errorMessage = "Failed to delete file.File " + fileName + " doesn't exists at path:" + path;
                    Logger.Error(errorMessage);
                }
            }
            catch (Exception e)
            {
                errorMessage = e.ToString();
                Logger.Error(errorMessage);
                isDeleted = false;
            }

            return isDeleted;
        }
        public bool DeleteAllLogFiles(ICommunication communication, string serialNumber, out string errorMessage)
        {
            bool isDeleted = false;
            try
            {
                // No reply to the clear command is read, so the result only reports whether the
                // local folder removal finished without an exception.
                communication.WriteLine("!DCL");
                Logger.Info($"Deleting all log files for SN:{serialNumber}. " +
                            "Command:!DCL");
                var folderPath = Path.Combine(XP3iLogFolderPath, serialNumber);
                if (Directory.Exists(folderPath))
                {
                    var dir = new DirectoryInfo(folderPath);
                    // The recursive delete removes every downloaded log and placeholder for this
                    // serial number.
                    dir.Delete(true);
                }
                else
                {
                    Logger.Info("Directory:" + folderPath + " doesnt exist/have any logs.");
                }

                errorMessage = "";
                isDeleted = true;
            }
            catch (Exception e)
            {
                errorMessage = e.ToString();
                Logger.Error(e);
            }

            return isDeleted;
        }

        #region DataLogging Properties.

        /// <summary>
        /// Produces lower-case hex with no separators. Example: bytes {0xAB, 0x01} become "AB-01",
        /// then "ab-01", then "ab01". A 20-byte SHA-1 digest gives 40 characters.
        /// </summary>
        private string ToHexString(byte[] bytes)
        {
            StringBuilder hexRepresentation =
                new StringBuilder(BitConverter.ToString(bytes).ToLower());
            return hexRepresentation.Replace("-", "").ToString();
        }

        /// <summary>
        /// Logging must be enabled though help of the desktop application
        /// that will communicate with CYRIVIK servers to send us logs in order for us to generate a string.
        /// With that string the Gauge can enable logging.
        /// </summary>
        public bool DisableDataLogging(ICommunication communication, string serialNumber,
            string modelName, out string errorMessage)
        {
            bool isLoggingDisabled = false;
            errorMessage = "";
            try
            {
                Logger.Info("Disabling data logging for SN:" + serialNumber);
                // Serial number and model name are joined with no separator before hashing, so the
                // digest depends on the exact model name passed, including any -DL suffix.
                string dataToHash = serialNumber + modelName;
                using (SHA1 sha1 = SHA1.Create())
                {
                    var inputBytes = Encoding.UTF8.GetBytes(dataToHash);
                    var hash = sha1.ComputeHash(inputBytes);
                    var hashResult = ToHexString(hash);
                    // SendCommandToDevice goes through QueryResponses here, where enableConfig is
                    // not used, and retries once after 500 ms if the reply contains X, or N,.
                    // Anything other than exactly A,0 after trimming stops before logging is
                    // changed.
                    var response =
                        _commonDeviceCommunication.SendCommandToDevice(
                                $"{"~~UG"} {hashResult}", enableConfig: false)
                            .Trim();
                    if (response.Equals("A,0"))
                    {
                        // !SDF 0 is sent only after the hashed command returned A,0, and its own
                        // reply must also be exactly A,0.
                        var r = _commonDeviceCommunication.SendCommandToDevice($"!SDF 0", enableConfig: false).Trim();
                        if (r.Equals("A,0"))
                        {
                            Logger.Info("Disabled data logging");
                            // The flag is set before the renaming below, so an exception during
                            // renaming still returns true, with errorMessage holding the exception
                            // text.
                            isLoggingDisabled = true;
                            Logger.Info($"Adjusting model base name:{modelName} to exclude -DL");
                            var commandHandler = new CommandHandler(communication, _commonDeviceCommunication);
                            if (modelName.Contains("-DL"))
                            {
                                // Replace removes every -DL in the name. The user-defined name is
                                // changed only while it still equals the old model name, so a name
                                // the user chose is kept.
                                string newModelName = modelName.Replace("-DL", "");
                                commandHandler.SetBaseModelName(newModelName);
                                //If udn is not changed to that of the previous name change it to match new name.
                                if (commandHandler.GetUserDefinedName() == modelName)
                                {
                                    Logger.Info(
                                        "UDN has not been changed by user. Changing it to remove -DL to match new model name");
                                    commandHandler.SetUserDefineName(newModelName);
                                }
                            }
                        }
                        else
                        {
                            errorMessage = "Failed to disable data logging.Response:" + r;
                        }
                        // ~~LG is sent after the !SDF attempt whether or not it succeeded, but not
                        // when the hashed command was refused.
                        _commonDeviceCommunication.SendCommandToDevice("~~LG", enableConfig: false);
                    }
                    else
                    {
                        errorMessage = "Could not unlock gauge to enable data logging.Response:" + response;
                        Logger.Error(errorMessage);
                    }

                    return isLoggingDisabled;
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
                errorMessage = e.ToString();

                return isLoggingDisabled;
            }
        }

        /// <summary>
        /// Logging must be enabled though help of the desktop application
        /// that will communicate with CYRIVIK servers to send us logs in order for us to generate a  string.
        /// With that string the Gauge can enable logging.
        /// </summary>
        public bool EnableDataLogging(ICommunication communication, string serialNumber,
            string modelName, out string errorMessage)
        {
            bool isLoggingEnabled = false;
            errorMessage = "";
            try
            {
                Logger.Info("Enabling data logging for SN:" + serialNumber);
                string dataToHash = serialNumber + modelName;
                using (SHA1 sha1 = SHA1.Create())
                {
                    var inputBytes = Encoding.UTF8.GetBytes(dataToHash);
                    var hash = sha1.ComputeHash(inputBytes);
                    var hashResult = ToHexString(hash);
                    var response =
                        _commonDeviceCommunication.SendCommandToDevice(
                                $"{"~~UG"} {hashResult}", enableConfig: false)
                            .Trim();
                    if (response.Equals("A,0"))
                    {
                        // Follows the same steps as DisableDataLogging but sends !SDF 1, with the
                        // same A,0 checks, the same retry and the closing ~~LG.
                        var r = _commonDeviceCommunication.SendCommandToDevice($"!SDF 1", enableConfig: false).Trim();
                        if (r.Equals("A,0"))
                        {
                            Logger.Info("Enabled data logging");
                            // Set before renaming, so a later exception still returns true with
                            // errorMessage filled.
                            isLoggingEnabled = true;
                            Logger.Info($"Adjusting model base name:{modelName} to include -DL");
                            var commandHandler = new CommandHandler(communication, _commonDeviceCommunication);
                            // -DL is added only when it is absent, so repeating the call does not
                            // add a second suffix; the user-defined name follows only while it
                            // still equals the old model name.
                            if (!modelName.Contains("-DL"))
                            {
                                commandHandler.SetBaseModelName(modelName + "-DL");
                                //If udn is not changed to that of the previous name change it to match new name. but append -DL at the end
                                if (commandHandler.GetUserDefinedName() == modelName)
                                {
                                    Logger.Info(
                                        "UDN has not been changed by user. Changing it to include -DL to match new model name");
                                    commandHandler.SetUserDefineName(modelName + "-DL");
                                }
                            }
                        }
                        else
                        {
                            errorMessage = "Failed to enable data logging.Response:" + r;
                        }

                        _commonDeviceCommunication.SendCommandToDevice("~~LG", enableConfig: false);
                    }
                    else
                    {
                        errorMessage = "Could not unlock gauge to enable data logging.Response:" + response;
                        Logger.Error(errorMessage);
                    }

                    return isLoggingEnabled;
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
                errorMessage = e.ToString();

                return isLoggingEnabled;
            }
        }

        #endregion
    }
}
