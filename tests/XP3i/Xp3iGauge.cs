using System;
using System.IO;
using System.Linq;
using Jallatix.Tests.Devices;

namespace Jallatix.Tests.XP3i;

/// <summary>
/// Plays an XP3i on a scripted port: the test's own replies first, then those a gauge gives when read.
/// Each gauge has its own serial number, so its log folder is its own; Dispose removes that folder.
/// </summary>
internal sealed class Xp3iGauge : IDisposable
{
    /// <summary>
    /// "T" plus eight hex digits, different for each gauge.
    /// </summary>
    public readonly string Serial = "T" + Guid.NewGuid().ToString("N").Substring(0, 8);
    public readonly ScriptedCommunication Port;

    /// <summary>
    /// On Unix the backslashes stay part of the folder names.
    /// </summary>
    public string LogFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        @"CYRIVIK, Inc\RALMEFEN Device Agent", @"XP3i\DataLog", Serial);

    public Xp3iGauge(params (string Command, string Reply)[] replies)
    {
        // The catch-all "!" entry comes last, so any set command not scripted earlier is
        // acknowledged with "A,0".
        var gauge = new (string, string)[]
        {
            ("?MOD", "XP3i-100"), ("?SN#", Serial.Substring(0, 4) + "\r\n" + Serial.Substring(4)), ("?UDN", "Bench"),
            ("?VEX", "1.2.3"), ("?VHW", "05"), ("?CDT", "01-15-25"), ("?CDDT", "2026-01-15"), ("?CWDT", "2025-12-16"),
            ("?CM", "YCM"), ("?CS", "ALT"), ("?AVG", "1"), ("?AVS", "4"), ("?PKS", "0"), ("?PSV", "0"), ("?MSG", "HELLO"),
            ("?IAO", "1"), ("?AOT", "20"), ("?DLI", "5"), ("?MDD", "4"), ("?SZL", "0.01"), ("?SUS", "1.5"), ("?UUR", "2"),
            ("?UUF", "1.5"), ("?UPO", "0"), ("?OPC", "3"), ("?GEU", "PSI, BAR\r\nEOU"), ("?GAU", "PSI, BAR, KPA\r\nEOU"),
            ("?ICL", "0"), ("?KUS", "0"), ("?DLF", "DataLogger - Fully Enabled"), ("?DLT", "Continuous"), ("?DRT", "A, B"),
            ("?DLD", "Filename: RUN001.csv\r\nStart: 2025-3-05T9:07\r\nEnd: 2025-3-05T10:07\r\nType: Continuous\r\n" +
                     "Recording Interval: 5\r\nNumber of Samples: 720\r\nSize: 2048\r\n~~~~~~~~~~~~~~~~~~~\r\nEnd of MetaData files."),
            ("?PDL RUN001.csv", "Time,PSI\r\n0,1.25\r\nEnd of File"), ("!", "A,0")
        };
        Port = new ScriptedCommunication
        {
            Device = ScriptedCommunication.Ascii(replies.Concat(gauge).Select(r => (r.Item1, r.Item2 + "\r\n")).ToArray())
        };
    }

    public void Dispose()
    {
        // The folder exists only if a log was downloaded.
        if (Directory.Exists(LogFolder))
            Directory.Delete(LogFolder, true);
    }
}
