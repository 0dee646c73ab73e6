// Stand-in for a DF3 force gauge with an AxM sensor as seen behind a TCM test stand in loopback: its ASCII commands, each
// ended by "!" (DM, DS, UC, RX, RB, BB/BE burst, TD/TE test, R<mode>, GCS, GS/SS, GAZ/SAZ, ZR, DP, SRF, STM), "A,0"
// acknowledging, readings as text lines, the burst as one line a reading.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

namespace DeviceStandIn;

internal class Df3AsciiGauge
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    private readonly string[] _identity;
    private readonly float[] _capacity = { 100, 500 };
    private readonly float[] _zero = new float[2];
    private readonly List<float> _readings = new List<float>();
    private readonly StringBuilder _pending = new StringBuilder();
    private readonly Action<string> _send;
    private DateTime _lastInput;
    private string _zeroOption = "0", _testSource = "1", _polarity = "0", _filter = "0";
    private int _rate;
    private Thread _burst;

    public Df3AsciiGauge(string serial, Action<string> send)
    {
        _identity = new[] { $"DF3-100 {serial} lbf", "AfM-500N 12-34-56-78 N" };
        _send = send;
    }

    public void Receive(string data)
    {
        lock (_pending)
        {
            // Input left unfinished for a while is dropped, as the gauge's receiver does after a pause.
            if ((DateTime.UtcNow - _lastInput).TotalMilliseconds > 50)
                _pending.Clear();
            _lastInput = DateTime.UtcNow;
            _pending.Append(data);
            int end;
            while ((end = _pending.ToString().IndexOf('!')) >= 0)
            {
                var command = _pending.ToString(0, end).Trim();
                _pending.Remove(0, end + 1);
                Command(command.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            }
        }
    }

    private float Load(int source) => SimulatedLoad.At(_capacity[source]) - _zero[source];

    private void Reply(string line) => _send(line + "\r\n");

    private void Command(string[] c)
    {
        var source = c.Length > 1 && int.TryParse(c[1], out var s) && s is 0 or 1 ? s : 0;
        switch (c.FirstOrDefault())
        {
            case "DM": Reply(_identity[source].Split(' ')[0]); break;
            case "DS": Reply(_identity[source].Split(' ')[1]); break;
            case "UC": Reply(_identity[source].Split(' ')[2]); break;
            case "RX": Reply(Load(source).ToString("0.000", Invariant)); break;
            case "RB": Reply(string.Create(Invariant, $"{Load(0):0.000},{Load(1):0.000}")); break;
            case "GCS": Reply("0,1"); break;
            case "GS": Reply(_testSource); break;
            case "SS": _testSource = c[1]; break;
            case "GAZ": Reply(_zeroOption); break;
            case "SAZ": _zeroOption = c[1]; break;
            case "DP": Reply(_polarity); break;
            case "SRF": _filter = c[1]; break;
            case "STM": break;
            case "ZR": _zero[source] += Load(source); break;
            case "BB":
                _rate = int.Parse(c[1], Invariant);
                Reply("A,0");
                break;
            case "BE" or "TE":
                _burst = null;
                Reply("A,0");
                break;
            case "TD":
                Reply("A,0");
                StartTest();
                break;
            case ['R', ..] mode when mode.Length > 1:
                var result = mode.Substring(1) switch
                {
                    "TP" or "TB" => _readings.DefaultIfEmpty(Load(1)).Max(),
                    "CP" or "CB" => _readings.DefaultIfEmpty(Load(1)).Min(),
                    "LA" => _readings.DefaultIfEmpty(Load(1)).Average(),
                    _ => Load(1)
                };
                Reply(string.Create(Invariant, $"{result:0.000}"));
                break;
            default:
                Reply("N,0");
                break;
        }
    }

    private void StartTest()
    {
        _readings.Clear();
        if (_rate <= 0)
            return;
        var interval = 1000.0 / _rate;
        var source = int.Parse(_testSource, Invariant) is 0 or 1 ? int.Parse(_testSource, Invariant) : 1;
        _burst = new Thread(() =>
        {
            var start = SimulatedLoad.Milliseconds;
            for (long sample = 1; _burst == Thread.CurrentThread; sample++)
            {
                var due = start + sample * interval - SimulatedLoad.Milliseconds;
                if (due > 0)
                    Thread.Sleep(TimeSpan.FromMilliseconds(due));
                lock (_pending)
                {
                    if (_burst != Thread.CurrentThread)
                        break;
                    var load = Load(source);
                    _readings.Add(load);
                    Reply(load.ToString("0.000", Invariant));
                }
            }
        }) { IsBackground = true, Name = "DF3 burst" };
        _burst.Start();
    }

    public void Stop() => _burst = null;
}
