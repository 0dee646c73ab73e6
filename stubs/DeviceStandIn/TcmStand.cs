// Stand-in for a TCM motorised test stand (USB VID 1FA2, PID 4003) with a DF3 gauge behind it: its ASCII commands ended by
// CRLF, answered "A,0" then data lines and "EOF" (*IDN?, SN, MN, U, S, M, *STATE?, *LOG?, TTY-PC, TTY-DF, jog [JGUP] [JGDN]
// [JGSP], [RZ], [ZR]), factory tests (T?n names, T!n runs with a "[Y/n]" prompt answered Y or N, T??n[/i] results),
// *DF2-LOOPBACK on/off passing what is not its own command through to the gauge, and BOOT! handing it to its DFU boot loader (PID 4103).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace DeviceStandIn;

internal class TcmStand : SerialGauge
{
    private static readonly string[] OwnPrefixes = { "*", "SN?", "SN!", "MN?", "MN!", "U?", "U!", "S?", "S!", "M?", "M!", "T?", "T!", "TTY-", "[", "BOOT!" };
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    private static readonly (string Name, string[] Steps, string Prompt)[] FactoryTests =
    {
        ("Motor Drive", new[] { "Driving up", "Driving down", "Speed within 1%" }, null),
        ("Limit Switches", new[] { "Upper limit reached", "Lower limit reached" }, null),
        ("Gauge Link", new[] { "Gauge found on TTY-DF" }, "Apply a load to the gauge, ready? [Y/n]")
    };

    private readonly StringBuilder _pending = new StringBuilder();
    private readonly Dictionary<string, string> _settings;
    private readonly List<string>[] _results = FactoryTests.Select(_ => new List<string>()).ToArray();
    private readonly List<string> _log = new List<string>();
    private readonly Df3AsciiGauge _gauge;
    private readonly DfuBootloader _bootloader;
    private bool _loopback;
    private double _position, _jogStart;
    private int _jog;
    private string _state;
    private Action<bool> _prompt;

    public TcmStand(string serial, string state) : base("TCM", 0x1FA2, 0x4003, serial)
    {
        _state = state;
        _settings = new Dictionary<string, string>
        {
            ["SN"] = serial, ["MN"] = "TCM100S", ["MN?"] = "TCM100S TCM350S TCM100E TCM350E", ["U"] = "mm", ["U?"] = "mm in", ["S"] = "100",
            ["S?"] = "1.0mm/min 1000mm/min", ["M"] = "TENS", ["M?"] = "TENS COMP", ["TTY-PC"] = "115200-8-N-1", ["TTY-DF"] = "9600-8-N-1", ["VER"] = "2.3.0"
        };
        _gauge = new Df3AsciiGauge("23061502", Send);
        _bootloader = new DfuBootloader("TCM", 0x1FA2, 0x4103, image =>
        {
            _settings["VER"] = DfuBootloader.Version(image) ?? _settings["VER"];
            Plug();
        });
        Log("Power on");
    }

    private void Log(string entry) => _log.Add($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {entry}");

    protected override void Received(byte[] data)
    {
        lock (_pending)
        {
            if (_bootloader.Plugged)
                return;
            _pending.Append(Encoding.ASCII.GetString(data));
            while (_pending.Length > 0)
            {
                var text = _pending.ToString();
                var end = text.IndexOf("\r\n", StringComparison.Ordinal);
                if (_prompt != null && text[0] is 'Y' or 'y' or 'N' or 'n')
                {
                    _pending.Remove(0, 1);
                    var answer = _prompt;
                    _prompt = null;
                    answer(text[0] is 'Y' or 'y');
                    continue;
                }

                if (_loopback && !text.StartsWith("\r\n", StringComparison.Ordinal) && !OwnPrefixes.Any(p => text.StartsWith(p, StringComparison.Ordinal)))
                {
                    // Passes what is not its own command on to the gauge, up to the gauge's command end "!".
                    if (OwnPrefixes.Any(p => p.StartsWith(text, StringComparison.Ordinal)))
                        break;
                    var through = text.IndexOf('!') + 1;
                    through = through > 0 ? through : text.Length;
                    _pending.Remove(0, through);
                    _gauge.Receive(text.Substring(0, through));
                    continue;
                }

                if (end < 0)
                    break;
                _pending.Remove(0, end + 2);
                Command(text.Substring(0, end));
            }
        }
    }

    private void Reply(params string[] lines) => Send(string.Concat(lines.Select(l => l + "\r\n")));

    private void Data(params string[] lines) => Reply(new[] { "A,0" }.Concat(lines).Append("EOF").ToArray());

    private double Position => _position + _jog * double.Parse(_settings["S"], Invariant) * (SimulatedLoad.Milliseconds - _jogStart) / 60000;

    private void Command(string line)
    {
        if (line.Length == 0)
            return;
        Match m;
        if ((m = Regex.Match(line, @"^(SN|MN|U|S|M|TTY-PC|TTY-DF)(\?\??|!(.*))$")).Success)
        {
            var key = m.Groups[1].Value + (m.Groups[2].Value == "??" ? "?" : "");
            if (m.Groups[2].Value.StartsWith('?'))
                Data(_settings[key]);
            else if (key is "SN" or "MN" && _state is not ("FACT" or "UNP")
                     || key == "S" && !double.TryParse(m.Groups[3].Value, NumberStyles.Float, Invariant, out _))
                Reply("N,0");
            else
            {
                if (key == "S")
                    (_position, _jogStart) = (Position, SimulatedLoad.Milliseconds);
                _settings[key] = m.Groups[3].Value;
                Reply("A,0");
            }
        }
        else if ((m = Regex.Match(line, @"^\*DF2-LOOPBACK(\?|!(on|off))$", RegexOptions.IgnoreCase)).Success)
        {
            if (m.Groups[2].Success)
            {
                _loopback = m.Groups[2].Value.Equals("on", StringComparison.OrdinalIgnoreCase);
                Reply("A,0");
            }
            else
                Data(_loopback ? "on" : "off");
        }
        else if ((m = Regex.Match(line, @"^T\?(\d+)$")).Success)
        {
            var test = int.Parse(m.Groups[1].Value, Invariant);
            Data(test < FactoryTests.Length ? $"T{test} - {FactoryTests[test].Name}" : "N/A");
        }
        else if ((m = Regex.Match(line, @"^T\?\?(\d+)(?:\[?/(\d+)\]?)?$")).Success)
        {
            var test = int.Parse(m.Groups[1].Value, Invariant);
            var run = m.Groups[2].Success ? int.Parse(m.Groups[2].Value, Invariant) : 0;
            Data(test < _results.Length && run < _results[test].Count
                ? _results[test][_results[test].Count - 1 - run].Split("\r\n")
                : new[] { $"Result {run} of T{test} doesn't exist" });
        }
        else if ((m = Regex.Match(line, @"^T!(\d+)$")).Success)
        {
            var test = int.Parse(m.Groups[1].Value, Invariant);
            if (test >= FactoryTests.Length || _state is not ("FACT" or "TEST"))
            {
                Reply("N,0");
                return;
            }

            Reply("A,0");
            RunTest(test);
        }
        else if ((m = Regex.Match(line, @"^\*LOG\?(\d*)$")).Success)
            Data(_log.AsEnumerable().Reverse().Take(m.Groups[1].Value.Length > 0 ? int.Parse(m.Groups[1].Value, Invariant) : _log.Count).ToArray());
        else
            switch (line)
            {
                case "*IDN?": Data($"{_settings["MN"]} Force Test Stand", $"SN:{_settings["SN"]}", $"CI VERSION:{_settings["VER"]}"); break;
                case "*STATE?": Data(_state); break;
                case "[JGUP]" or "[JGDN]" or "[JGSP]":
                    (_position, _jogStart, _jog) = (Position, SimulatedLoad.Milliseconds, line == "[JGUP]" ? 1 : line == "[JGDN]" ? -1 : 0);
                    Log($"Jog {line.Trim('[', ']')} at {_position:0.00} mm");
                    Reply("A,0");
                    break;
                case "[RZ]":
                    (_position, _jog) = (0, 0);
                    Reply("A,0");
                    break;
                case "[ZR]":
                    (_position, _jog) = (0, 0);
                    Reply("A,0");
                    break;
                case "BOOT!":
                    Reply("A,0");
                    Log("Boot loader");
                    Unplug();
                    _bootloader.Plug();
                    break;
                default:
                    Reply("N,0");
                    break;
            }
    }

    /// <summary>Runs a factory test on its own thread, writing its steps as lines; a prompt waits for Y or N.</summary>
    private void RunTest(int test)
    {
        var (name, steps, prompt) = FactoryTests[test];
        var state = _state;
        _state = "TEST";
        new Thread(() =>
        {
            var output = new List<string> { $"T{test} {name} started" };
            void Line(string text)
            {
                output.Add(text);
                Thread.Sleep(150);
                lock (_pending)
                    Reply(text);
            }

            Thread.Sleep(150);
            lock (_pending)
                Reply(output[0]);
            foreach (var step in steps)
                Line($"{step}: OK");
            var passed = true;
            if (prompt != null)
            {
                using var answered = new ManualResetEventSlim();
                lock (_pending)
                    _prompt = yes => { passed = yes; answered.Set(); };
                Line(prompt);
                if (!answered.Wait(TimeSpan.FromMinutes(2)))
                    passed = false;
                if (!passed)
                    Line("User Stop");
            }

            Line(passed ? $"T{test} PASS" : $"T{test} FAIL");
            lock (_pending)
            {
                _results[test].Add(string.Join("\r\n", output));
                _state = state;
                Log($"T{test} {(passed ? "PASS" : "FAIL")}");
            }
        }) { IsBackground = true, Name = $"TCM T{test}" }.Start();
    }

    public override void Dispose()
    {
        _gauge.Stop();
        _bootloader.Unplug();
        base.Dispose();
    }
}
