// Stand-in for a DF3 digital force gauge (USB VID 1FA2, PID 4004) with an AxM sensor attached as data source 1: its
// binary frames [address 16][command][length][payload][checksum] (replies alike, errors as payload F3 code), its
// identification, properties (kept per command and source as last set), readings of a simulated load, the burst stream
// of a test, its files, admin access, and BOOTLOADERMODE handing it to its DFU boot loader (PID 4104).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;

namespace DeviceStandIn;

internal class Df3Gauge : SerialGauge
{
    private const byte Error = 0xF3, NotSupported = 0xFF, InvalidArgs = 3, NoPermission = 4, FileAccess = 8;
    private static readonly byte[] Ack = { 0 };
    private readonly List<byte> _pending = new List<byte>();
    private readonly Dictionary<string, byte[]> _properties = new Dictionary<string, byte[]>();
    private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();
    private readonly Dictionary<byte, string> _passwords = new Dictionary<byte, string> { [1] = "", [2] = "1234", [3] = "0000" };
    private readonly string[] _identity;
    private readonly DfuBootloader _bootloader;
    private readonly float[] _zero = new float[4];
    private readonly List<float> _testReadings = new List<float>();
    private byte _address = 16;
    private byte _access;
    private string _version = "1.4.2";
    private string _importing;
    private List<byte> _imported;
    private uint _burstInterval;
    private byte _burstSource;
    private bool _logging;
    private Thread _test;
    private TimeSpan _clockOffset;

    public Df3Gauge(string serial) : base("DF3", 0x1FA2, 0x4004, serial)
    {
        _identity = new[] { $"DF3-100 {serial} lbf", "AfM-500N 12-34-56-78 N" };
        Defaults();
        _bootloader = new DfuBootloader("DF3", 0x1FA2, 0x4104, image =>
        {
            _version = DfuBootloader.Version(image) ?? _version;
            Plug();
        });
    }

    private void Defaults()
    {
        var now = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        void Set(byte command, object value, byte? source = null) => _properties[Key(command, source)] = Bytes(value);
        foreach (byte source in new byte[] { 0, 1 })
        {
            var (model, serial, unit) = (_identity[source].Split(' ')[0], _identity[source].Split(' ')[1], _identity[source].Split(' ')[2]);
            Set(0x49, source == 0 ? "HW-02" : "AxM-01", source);
            Set(0x51, model, source);
            Set(0x52, serial, source);
            Set(0x53, source == 0 ? 100f : 500f, source);
            Set(0x54, (byte)1, source);
            Set(0x55, unit, source);
            Set(0x56, source == 0 ? "lbf,N,kN" : "N,kN,lbf", source);
            Set(0x57, unit, source);
            Set(0x5F, 0u, source);
            Set(0x88, new byte[] { 0, 0 }, source);
            foreach (byte command in new byte[] { 0x89, 0x8A, 0x8B })
                Set(command, 0f, source);
            Set(0x8C, (byte)0, source);
        }

        foreach (var (command, value) in new (byte, object)[]
                 {
                     (0x45, 1f), (0x46, 0f), (0x4A, "English"), (0x4B, (byte)1), (0x58, "CR-0001"), (0x59, (byte)0), (0x5B, now - 86400 * 30),
                     (0x5C, now + 86400 * 335), (0x5D, 30u), (0x5E, "lbf"), (0x61, (byte)0), (0x63, ""), (0x64, 1f), (0x66, (byte)0),
                     (0x67, (byte)80), (0x68, new byte[] { 0, 10, 0, 0, 0 }), (0x69, new byte[] { 0, 5, 0, 0, 0 }), (0x6A, 100u),
                     (0x6F, (byte)0), (0x70, (byte)1), (0x8E, (byte)0), (0x8F, 0f), (0x90, 0f), (0x92, (byte)0), (0x93, 0f), (0x94, 0u),
                     (0x95, (byte)0), (0x96, 0f), (0x97, new byte[] { 0, 0 }), (0x98, 0f), (0x99, (byte)0),
                     (0xA1, new byte[] { 0, 0, 0, 0, 0 }), (0xA2, new byte[] { 4, 0, 0, 0, 0 }), (0xA3, (byte)1), (0xA6, 0xFFFFu), (0x87, (byte)1)
                 })
            Set(command, value);
        _properties[Key(0x65, 1)] = new byte[] { 1 };
        _properties[Key(0x83, 1)] = new byte[] { 1 };
        for (var test = 1; test <= 5; test++)
            _files[$"testcfg/testcfg{test}.json"] = TestFile(test);
    }

    private static byte[] TestFile(int test) =>
        Encoding.UTF8.GetBytes($"{{\"General\":{{\"UseDefRes\":true,\"RdgFilter\":0,\"PeakFilter\":0,\"ZeroDef\":0}},\"Test\":{{\"Name\":\"Test {test}\",\"Mode\":0}}}}");

    private static string Key(byte command, object source = null) => source == null ? $"{command:X2}" : $"{command:X2}-{source}";

    private static byte[] Bytes(object value) => value switch
    {
        string s => Encoding.ASCII.GetBytes(s),
        byte b => new[] { b },
        float f => BitConverter.GetBytes(f),
        uint u => BitConverter.GetBytes(u),
        int i => BitConverter.GetBytes(i),
        byte[] a => a,
        _ => throw new ArgumentException(value.ToString())
    };

    /// <summary>The simulated load on a source, in the source's unit, less its zero.</summary>
    private float Load(int source)
    {
        return SimulatedLoad.At(BitConverter.ToSingle(_properties[Key(0x53, (byte)Math.Min(source, 1))])) - _zero[source];
    }

    protected override void Received(byte[] data)
    {
        lock (_pending)
        {
            _pending.AddRange(data);
            while (_pending.Count >= 4 && _pending.Count >= 4 + _pending[2])
            {
                var frame = _pending.Take(4 + _pending[2]).ToArray();
                _pending.RemoveRange(0, frame.Length);
                if (frame[0] != _address || _bootloader.Plugged)
                    continue;
                if (frame.Sum(b => b) % 256 != 0)
                {
                    Reply(frame[1], new[] { Error, (byte)7 });
                    continue;
                }

                var reply = Command(frame[1], frame.Skip(3).Take(frame[2]).ToArray());
                if (reply != null)
                    Reply(frame[1], reply);
            }
        }
    }

    private void Reply(byte command, byte[] payload)
    {
        var frame = new List<byte> { _address, command, (byte)payload.Length };
        frame.AddRange(payload);
        frame.Add((byte)-frame.Sum(b => b));
        Send(frame.ToArray());
    }

    private byte[] Command(byte command, byte[] p)
    {
        switch (command)
        {
            case 0x1F: return new byte[] { 1, 4 };
            case 0x20:
                if (p.Length > 1)
                    _address = p[1];
                return p.Length > 1 ? Ack : new[] { _address };
            case 0x21:
                _clockOffset = DateTimeOffset.FromUnixTimeSeconds(BitConverter.ToUInt32(p)) - DateTimeOffset.UtcNow;
                return Ack;
            case 0x26: return Export(Encoding.ASCII.GetString(p));
            case 0x27: return Import(p[0], p.Skip(1).ToArray());
            case 0x29 or 0x2A:
                StopTest();
                return Ack;
            case 0x2B:
                Reply(command, Ack);
                StopTest();
                Unplug();
                _bootloader.Plug();
                return null;
            case 0x2C:
                Defaults();
                return Ack;
            case 0x2D:
                if (p[0] == 2)
                    _access = 0;
                else if (_passwords.TryGetValue(p[1], out var password) && password == Encoding.UTF8.GetString(p, 2, p.Length - 2))
                    _access = p[1];
                else
                    return new[] { Error, NoPermission };
                return Ack;
            case 0x2E:
                var user = p[0] == 2 ? p[1] : p[0];
                var secret = Encoding.UTF8.GetString(p, 2, p.Length - 2);
                if (_access < 2 || !_passwords.ContainsKey(user))
                    return new[] { Error, NoPermission };
                if (p[0] == 2)
                    _passwords[user] = secret;
                else if (_passwords[user] == secret.Substring(0, secret.Length / 2))
                    _passwords[user] = secret.Substring(secret.Length / 2);
                else
                    return new[] { Error, InvalidArgs };
                return Ack;
            case 0x31 or 0x33 or 0x82: return Ack;
            case 0x32:
                if (p[1] == 2)
                    _files.Clear();
                else
                    Defaults();
                return Ack;
            case 0x3D: return BitConverter.GetBytes((int)(Load(p[0]) * 1000));
            case 0x3E or 0x3F: return BitConverter.GetBytes(Load(p[0]));
            case 0x40: return BitConverter.GetBytes(_testReadings.Count > 0 ? _testReadings.Max() : Load(p[0]));
            case 0x41 or 0x42:
                if (p[1] == 1)
                    (_burstSource, _burstInterval, _logging) = (p[0], BitConverter.ToUInt32(p, 2), command == 0x42);
                else
                    StopTest();
                return Ack;
            case 0x44:
                _zero[p[0]] += Load(p[0]);
                return Ack;
            case 0x47: return Encoding.ASCII.GetBytes(p[0] < _identity.Length ? _identity[p[0]] : "NA");
            case 0x48: return Encoding.ASCII.GetBytes(p[1] == 2 ? $"Build ({(p[0] == 0 ? 117 : 12)})" : p[0] == 0 ? _version : "2.0.1");
            case 0x5A:
                if (p[0] == 1)
                    return _properties.TryGetValue(Key(command, p[1]), out var point) ? point : new[] { Error, InvalidArgs };
                _properties[Key(command, p[1])] = p.Skip(1).ToArray();
                return Ack;
            case 0x62: return new byte[] { 1, 1, 0, 0 };
            case 0x6B: return BitConverter.GetBytes((float)SimulatedLoad.Milliseconds);
            case 0x6E:
                if (p[1] == 1)
                    return _properties.GetValueOrDefault(Key(command, p[2]), new byte[] { 0 });
                _properties[Key(command, p[2])] = new[] { p[3] };
                return Ack;
            case 0x83:
                if (p[0] == 2)
                    _properties[Key(command, p[1])] = new[] { p[2] };
                return p[0] == 2 ? Ack : _properties.GetValueOrDefault(Key(command, p[0]), new byte[] { 0 });
            case 0x84:
                StartTest();
                return Ack;
            case 0x85:
                StopTest();
                return Ack;
            case 0x86: return BitConverter.GetBytes(Result(p[1]));
            case 0x87:
                _properties[Key(command)] = p;
                return Ack;
            case 0xA3 when p[0] == 3:
                _files[$"testcfg/testcfg{p[1]}.json"] = TestFile(p[1]);
                return Ack;
            default:
                return Property(command, p);
        }
    }

    /// <summary>A property read (sub-code 1) or written (2; 3 restores the default) as [source][sub-code][value] or [sub-code][value].</summary>
    private byte[] Property(byte command, byte[] p)
    {
        var sourced = _properties.ContainsKey(Key(command, (byte)0));
        if (!sourced && !_properties.ContainsKey(Key(command)))
            return new[] { Error, NotSupported };
        var key = sourced ? Key(command, p[0]) : Key(command);
        var sub = sourced ? p[1] : p[0];
        var value = p.Skip(sourced ? 2 : 1).ToArray();
        if (!_properties.ContainsKey(key))
            return new[] { Error, InvalidArgs };
        if (sub == 1)
            return _properties[key];
        if (command is 0x45 or 0x46 or 0x51 or 0x52 or 0x53 or 0x56 or 0x57 or 0x58 or 0x59 or 0x5B or 0x5C or 0x5D or 0x5E or 0x5F && _access < 2)
            return new[] { Error, NoPermission };
        _properties[key] = sub == 3 ? new byte[] { 1 } : value;
        return Ack;
    }

    private float Result(byte mode) => _testReadings.Count == 0
        ? Load(_burstSource)
        : mode switch
        {
            1 or 3 => _testReadings.Max(),
            2 or 4 => _testReadings.Min(),
            5 => _testReadings.Average(),
            _ => _testReadings[^1]
        };

    private byte[] Export(string name)
    {
        if (name == "cfg/df3cfg.json")
            _files[name] = Encoding.UTF8.GetBytes(Configuration());
        if (!_files.TryGetValue(name, out var content))
            return new[] { Error, FileAccess };
        Reply(0x26, BitConverter.GetBytes((uint)content.Length));
        for (var offset = 0; offset < content.Length; offset += 200)
            Reply(0x26, BitConverter.GetBytes((uint)offset).Concat(content.Skip(offset).Take(200)).ToArray());
        return null;
    }

    private string Configuration()
    {
        byte Byte(byte command, int index = 0) => _properties[Key(command)][index];
        var language = Array.IndexOf(new[] { "English", "French", "German", "Spanish", "Chinese" }, Encoding.ASCII.GetString(_properties[Key(0x4A)]).TrimEnd('\0'));
        return $"{{\"General\":{{\"Lang\":{Math.Max(0, language)},\"AutoShutOn\":{(Byte(0x68) == 1 ? "true" : "false")},\"AutoShutTime\":{BitConverter.ToUInt32(_properties[Key(0x68)], 1)}," +
               $"\"AutoDimOn\":{(Byte(0x69) == 1 ? "true" : "false")},\"AutoDimTime\":{BitConverter.ToUInt32(_properties[Key(0x69)], 1)},\"DispNorm\":{(Byte(0x66) == 0 ? "true" : "false")}," +
               $"\"Brightness\":{Byte(0x67)},\"BuzzerOn\":{(_properties[Key(0x65, 1)][0] == 1 ? "true" : "false")},\"SepIsPnt\":{(Byte(0x4B) == 1 ? "true" : "false")}," +
               $"\"ZeroOnStart\":{Byte(0x6F)},\"UseDefRes\":true,\"RdgFilter\":0,\"PeakFilter\":0,\"ZeroDef\":0}}}}";
    }

    private byte[] Import(byte phase, byte[] data)
    {
        switch (phase)
        {
            case 1:
                (_importing, _imported) = (Encoding.UTF8.GetString(data), new List<byte>());
                return Ack;
            case 2 when _importing != null:
                _imported.AddRange(data);
                return Ack;
            case 3 when _importing != null:
                _files[_importing] = _imported.ToArray();
                _importing = null;
                return Ack;
            default:
                return new[] { Error, FileAccess };
        }
    }

    private void StartTest()
    {
        StopTest();
        _testReadings.Clear();
        if (_burstInterval == 0)
            return;
        var (interval, source, logging) = (_burstInterval, _burstSource, _logging);
        var log = new StringBuilder("LOAD\r\n");
        _test = new Thread(() =>
        {
            var watch = Stopwatch.StartNew();
            for (long sample = 1; _test == Thread.CurrentThread; sample++)
            {
                var due = sample * interval / 1000.0 - watch.Elapsed.TotalMilliseconds;
                if (due > 0)
                    Thread.Sleep(TimeSpan.FromMilliseconds(due));
                var load = Load(source);
                lock (_pending)
                {
                    if (_test != Thread.CurrentThread)
                        break;
                    _testReadings.Add(load);
                    if (logging)
                        log.Append($"0x{BitConverter.SingleToUInt32Bits(load):X8}\r\n");
                    else
                        Reply(0x41, new[] { source }.Concat(BitConverter.GetBytes(load)).ToArray());
                }
            }

            if (logging)
                _files["datalog/datalog.csv"] = Encoding.ASCII.GetBytes(log.ToString());
        }) { IsBackground = true, Name = "DF3 test" };
        _test.Start();
    }

    private void StopTest()
    {
        _test = null;
    }

    public override void Dispose()
    {
        StopTest();
        _bootloader.Unplug();
        base.Dispose();
    }
}
