// Stand-in for an XP3i digital pressure gauge (USB VID 1FA2, PID 3003): its ASCII command set ("?" queries, "!" settings,
// "~~" factory commands, CRLF lines, "A,0" acknowledges, "P,0" locked, "N,0"/"X,1" refused), with its settings, data
// logs and user password held in memory; "!BOOT" hands it to its DFU boot loader (PID 3103).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DeviceStandIn;

internal class Xp3iGauge : LineGauge
{
    private const string Tildes = "~~~~~~~~~~~~~~~~~~~";
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    private readonly string _serial;
    private readonly string _originalModel;
    private readonly Dictionary<string, string> _settings = new Dictionary<string, string>();
    private readonly List<string> _availableUnits = new List<string> { "PSI", "BAR", "MBAR", "KPA", "INHG", "MMHG", "USER" };
    private readonly List<string> _enabledUnits = new List<string> { "PSI", "BAR", "KPA" };
    private readonly List<(string Name, DateTime Start, int Interval, string Tags, string Csv)> _logs = new List<(string, DateTime, int, string, string)>();
    private readonly string[] _modelData = new string[3];
    private readonly DfuBootloader _bootloader;
    private string _model;
    private string _password = "";
    private bool _factoryUnlocked;
    private bool _dataLogging = true;
    private TimeSpan _clockOffset;

    public Xp3iGauge(string serial, int logs) : base("XP3i", 0x1FA2, 0x3003, serial, '\r', '\n')
    {
        _serial = serial;
        _model = _originalModel = "XP3i-100PSIG-DL";
        Defaults();
        var random = new Random(serial.GetHashCode());
        for (var i = 0; i < logs; i++)
            Record(DateTime.Today.AddDays(i - logs).AddHours(9), 60, random);
        _bootloader = new DfuBootloader("XP3i", 0x1FA2, 0x3103, image =>
        {
            _settings["VEX"] = DfuBootloader.Version(image) ?? _settings["VEX"];
            Plug();
        });
    }

    private void Defaults()
    {
        foreach (var (key, value) in new[]
                 {
                     ("VEX", "450-1182H-01"), ("VHW", "450-1184-PX 02"), ("CDT", "2025-01-15"), ("CDDT", "2026-01-15"), ("CWDT", "2025-12-16"),
                     ("CM", "YCM"), ("CS", "ALT"), ("AVG", "0"), ("AVS", "3"), ("PKS", "0"), ("PSV", "0"), ("RATE", "0"), ("RAS", "5"),
                     ("KUS", "0"), ("H2O", "68F"), ("MSG", ""), ("AOT", "0"), ("DLI", "1"), ("MDD", "5"), ("DLT", "0"), ("DRT", "Run1"),
                     ("SZL", "0.01"), ("SUS", "100"), ("UPO", "0"), ("UUF", "1"), ("UUR", "3"), ("OPC", "0"), ("UDN", ""), ("SDU", "PSI"),
                     ("OPT", "150")
                 })
            _settings[key] = value;
    }

    /// <summary>Logs one run of readings, as the gauge's data logger does.</summary>
    private void Record(DateTime start, int samples, Random random)
    {
        var interval = int.Parse(_settings["DLI"], Invariant);
        var csv = new StringBuilder("Time,VALUE1\r\n");
        for (var i = 0; i < samples; i++)
            csv.Append(Invariant, $"{start.AddSeconds(i * interval):yyyy-MM-ddTHH:mm:ss},\"{14.696 + random.NextDouble() / 100:0.000} psi\"\r\n");
        _logs.Add(($"FILE_{start:yyyyMMdd_HHmmss}_{_logs.Count + 1:0000}.csv", start, interval, _settings["DRT"], csv.ToString()));
    }

    protected override void Command(string line)
    {
        if (line.Length == 0 || _bootloader.Plugged)
            return;
        var space = line.IndexOf(' ');
        var command = space < 0 ? line : line.Substring(0, space);
        var argument = space < 0 ? null : line.Substring(space + 1).Trim();
        if (command.StartsWith("!DDF", StringComparison.Ordinal))
        {
            (command, argument) = ("!DDF", line.Substring(4).Trim());
        }

        var reply = Answer(command, argument);
        if (reply != null)
            Reply(reply);
    }

    private string Answer(string command, string argument)
    {
        var locked = _password.Length > 0;
        var key = command.TrimStart('?', '!', '~');
        switch (command)
        {
            case "?MOD": return _model;
            case "?SN#": return _serial + "\r\n";
            case "?ICL": return locked ? "1" : "0";
            case "?IAO": return _settings["AOT"] == "0" ? "0" : "1";
            case "?CM": return _settings["CM"];
            case "?RAS": return _settings["RATE"] == "1" && _model.Contains("DD") ? _settings["RAS"] : "X,12";
            case "?GEU": return string.Join(", ", _enabledUnits) + "\r\nEOU";
            case "?GAU": return string.Join(", ", _availableUnits) + "\r\nEOU";
            case "?DLF": return _dataLogging ? "DataLogger - Fully Enabled" : "DataLogger - Disabled";
            case "?DATE": return DateTimeOffset.Now.Add(_clockOffset).ToUnixTimeSeconds().ToString(Invariant);
            case "?DLD": return MetaData();
            case "?PDL": return _logs.FirstOrDefault(l => l.Name == argument).Csv is { } csv ? csv + "End of File" : "Issue opening the file.";
            case "?ADL": return string.Concat(_logs.Select(l => "A,1\r\n" + l.Csv)) + "End of Directory.";
            case "!RCL":
                if ((argument ?? "") != _password)
                    return "N,0";
                _password = "";
                return "A,0";
            case "!BOOT":
                Reply("?ACKBOOT");
                Unplug();
                _bootloader.Plug();
                return null;
            case "!DATE" or "!TIME":
                var now = DateTime.Now.Add(_clockOffset);
                var set = command == "!DATE"
                    ? DateTime.ParseExact(argument + now.ToString("HHmmss", Invariant), "yyMMddHHmmss", Invariant)
                    : DateTime.ParseExact(now.ToString("yyMMdd", Invariant) + argument, "yyMMddHHmmss", Invariant);
                _clockOffset = set - DateTime.Now;
                return "A,0";
        }

        if (command.StartsWith('?'))
            return _settings.ContainsKey(key) ? _settings[key] : "X,1";
        if (command.StartsWith("~~", StringComparison.Ordinal))
            return Factory(command, argument);
        if (!command.StartsWith('!'))
            return "X,1";
        if (locked && !_factoryUnlocked)
            return "P,0";
        return Setting(command, key, argument);
    }

    private string Setting(string command, string key, string argument)
    {
        switch (command)
        {
            case "!SCL":
                if (string.IsNullOrEmpty(argument) || argument.Length > 10)
                    return "N,0";
                _password = argument;
                return "A,0";
            case "!YCM" or "!NCM":
                _settings["CM"] = key;
                return "A,0";
            case "!PKS" or "!NPK":
                _settings["PKS"] = key == "PKS" ? "1" : "0";
                return "A,0";
            case "!68F" or "!60F" or "!_4C":
                _settings["H2O"] = key.TrimStart('_');
                return "A,0";
            case "!CDT" or "!CDDT" or "!CWDT":
                if (!DateTime.TryParseExact(argument, "yyyyMMdd", Invariant, DateTimeStyles.None, out var date))
                    return "N,0";
                _settings[key] = date.ToString("yyyy-MM-dd", Invariant);
                return "A,0";
            case "!AVG" or "!PSV" or "!RATE" or "!KUS":
                _settings[key] = argument ?? "1";
                return "A,0";
            case "!TAEU":
                _enabledUnits.Clear();
                _enabledUnits.AddRange(_availableUnits);
                return "A,0";
            case "!SEU" or "!DEU" or "!SDU":
                var unit = _availableUnits.FirstOrDefault(u => u.Equals(argument, StringComparison.OrdinalIgnoreCase));
                if (unit == null)
                    return "N,0";
                if (command == "!SDU")
                    _settings["SDU"] = unit;
                else if (command == "!DEU")
                    _enabledUnits.Remove(unit);
                else if (!_enabledUnits.Contains(unit))
                    _enabledUnits.Add(unit);
                return "A,0";
            case "!DDF":
                var removed = _logs.RemoveAll(l => l.Name == argument);
                return removed > 0 ? "Deleted datalogger file " + argument : "Error: no file " + argument;
            case "!DCL":
                _logs.Clear();
                return "A,0";
            case "!SDF":
                if (!_factoryUnlocked)
                    return "P,0";
                _dataLogging = argument == "1";
                return "A,0";
            case "!MSG" or "!AOT" or "!AVS" or "!RAS" or "!DLI" or "!MDD" or "!DLT" or "!DRT" or "!SZL" or "!SUS" or "!UPO" or "!UUF" or "!UUR" or "!UDN" or "!CS":
                if (argument == null || key != "MSG" && key != "DLT" && key != "DRT" && key != "UDN" && key != "CS" && !double.TryParse(argument, NumberStyles.Float, Invariant, out _))
                    return "N,0";
                _settings[key] = argument;
                return "A,0";
            default:
                return "X,1";
        }
    }

    private string Factory(string command, string argument)
    {
        if (command == "~~UG")
        {
            _factoryUnlocked = argument == Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(_serial + _model))).ToLowerInvariant();
            return _factoryUnlocked ? "A,0" : "N,0";
        }

        if (command == "~~LG")
        {
            _factoryUnlocked = false;
            return "A,0";
        }

        if (!_factoryUnlocked)
            return "P,0";
        switch (command)
        {
            case "~~MNDA": _modelData[0] = argument; break;
            case "~~MNDC": _modelData[1] = argument; break;
            case "~~MNDT": _modelData[2] = argument; break;
            case "~~MNBM": _model = argument; break;
            case "~~AMN": _model = string.Join("-", new[] { _model }.Concat(_modelData.Where(d => !string.IsNullOrEmpty(d)))); break;
            case "~~RMN": _model = _originalModel; break;
            case "~~OPT": _settings["OPT"] = argument; break;
            case "~~DAU": _availableUnits.RemoveAll(u => u.Equals(argument, StringComparison.OrdinalIgnoreCase)); _enabledUnits.RemoveAll(u => u.Equals(argument, StringComparison.OrdinalIgnoreCase)); break;
            case "~~SAU":
                if (!_availableUnits.Contains(argument, StringComparer.OrdinalIgnoreCase))
                    _availableUnits.Add(argument.ToUpperInvariant());
                break;
            case "~~RESET":
                Defaults();
                _password = "";
                _model = _originalModel;
                return "Restarting";
            default:
                return "X,1";
        }

        return "A,0";
    }

    public override void Dispose()
    {
        _bootloader.Unplug();
        base.Dispose();
    }

    private string MetaData()
    {
        var text = new StringBuilder();
        foreach (var log in _logs)
        {
            var samples = log.Csv.Split("\r\n", StringSplitOptions.RemoveEmptyEntries).Length - 1;
            text.Append(Invariant, $"Filename: {log.Name}\r\nStart: {log.Start:yyyy-MM-ddTHH:mm}\r\nEnd: {log.Start.AddSeconds(samples * log.Interval):yyyy-MM-ddTHH:mm}\r\n")
                .Append(Invariant, $"Type: {_settings["DLT"]}\r\nRecording Interval: {log.Interval}\r\nRun Tags: {log.Tags}\r\nNumber of Samples: {samples}\r\n")
                .Append(Invariant, $"Size: {log.Csv.Length}\r\n{Tildes}\r\n");
        }

        return text.Append("End of MetaData files.").ToString();
    }
}
