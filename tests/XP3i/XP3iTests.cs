/*
 * Tests the XP3i device classes against scripted gauges. Xp3iGauge answers with its (command,
 * reply) overrides, ScriptedCommunication stands in for a bare port, UsbGauge stands in for the
 * boot loader, and StandInDevices registers a USB serial port for the scanner. The tests cover
 * identification and settings, listing, hashing, downloading and password-locked deletion of logs,
 * firmware update, the command handler's reply rules, line endings, log date parsing, and
 * multi-line replies that pause.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Jallatix.Tests.Devices;
using Jallatix.Tests.Hpc;
using RALMEFEN.Devices.Factory;
using RALMEFEN.Devices.XP3i;
using RALMEFEN.Devices.XP3i.Commands;
using RALMEFEN.Devices.XP3i.Models;
using Xunit;
using Xp3iDevice = RALMEFEN.Devices.XP3i.XP3i;

namespace Jallatix.Tests.XP3i;

public class XP3iTests
{
    [Fact]
    public void GaugeIsIdentifiedAndItsSettingsAreReadAndWritten()
    {
        // "P,0" is the answer to the "!MSG" set, so that write fails while the others succeed.
        using var gauge = new Xp3iGauge(("!MSG", "P,0"));

        Assert.True(Xp3iDevice.Validate(gauge.Port));
        var xp3i = new Xp3iDevice(gauge.Port);
        Assert.Equal(("XP3i-100", gauge.Serial, "Bench", new DateTime(2025, 1, 15), 30, 1),
            (xp3i.Model, xp3i.SerialNumber, xp3i.Name, xp3i.CalibrationDate, xp3i.CalibrationWarningDays, xp3i.CalibrationWarningType));
        Assert.Equal(new[] { "PSI", "BAR" }, xp3i.Units);

        var responses = xp3i.WriteNewConfiguration("{\"Config\":{\"AutomaticShutoff\":30,\"MessageStore\":\"HI\"}}",
            new DeviceUpdateProperties { Password = "" });
        // There are two responses, one for AOT 30 and one for MSG HI. The MSG write gets "P,0"
        // instead of "A,0" and fails.
        Assert.Equal(new[] { true, false }, responses.Select(r => r.Success));
        // Even with an empty password, "!RCL " with a trailing space is sent before the settings.
        Assert.Contains("!RCL \r\n!AOT 30\r\n!MSG HI\r\n", gauge.Port.WrittenText);
    }

    [Fact]
    public void LogsAreListedWithTheirHashAndOneIsDownloadedIntoItsFile()
    {
        using var gauge = new Xp3iGauge();
        // The hash is the same whatever the machine's culture.
        var culture = CultureInfo.CurrentCulture;
        // The constructor runs under de-DE to show that the log hash text is not formatted by the
        // current culture. The culture is restored in finally even if the constructor throws.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        Xp3iDevice xp3i;
        try
        {
            xp3i = new Xp3iDevice(gauge.Port);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }

        var log = Assert.Single(xp3i.Logs);
        Assert.Equal(("RUN001.csv", new DateTime(2025, 3, 5, 10, 7, 0), 2048, 720), (log.Name, log.EndTime, log.Size, log.NumberOfSamples));
        // The hashed text is the end time as "03/05/2025 10:07:00", then the size "2048", then the
        // serial. Convert.ToHexString gives uppercase hex.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("03/05/2025 10:07:00" + "2048" + gauge.Serial)));
        Assert.Equal(("SHA256", hash), (log.HashInfo[0].AlgoIdentifier, log.HashInfo[0].HashValue));

        Assert.True(xp3i.DownloadLog(gauge.Serial, "RUN001.csv"));
        Assert.StartsWith("Time,PSI\r\n0,1.25", File.ReadAllText(Path.Combine(gauge.LogFolder, "RUN001.csv")));
    }

    [Fact]
    public void LogOnALockedGaugeIsDeletedOnlyWithTheUserPassword()
    {
        // "?ICL" answering 1 marks the gauge locked. "!RCL secret" is accepted with "A,0", and any
        // other password gets "P,0".
        using var gauge = new Xp3iGauge(("?ICL", "1"), ("!RCL secret", "A,0"), ("!RCL", "P,0"), ("!DDF", "Deleted datalogger file"));
        var xp3i = new Xp3iDevice(gauge.Port);
        var file = Path.Combine(gauge.LogFolder, "RUN001.csv");

        Assert.False(xp3i.DeleteLog("RUN001.csv", gauge.Serial, new DeviceUpdateProperties { Password = "guess" }).Success);
        Assert.True(File.Exists(file));
        // With a wrong password, no delete command reaches the gauge and the file stays.
        Assert.DoesNotContain("!DDF", gauge.Port.WrittenText);

        Assert.True(xp3i.DeleteLog("RUN001.csv", gauge.Serial, new DeviceUpdateProperties { Password = "secret" }).Success);
        Assert.False(File.Exists(file));
        // The right password unlocks with RCL, deletes with DDF, and locks again with SCL.
        Assert.EndsWith("!RCL secret\r\n!DDFRUN001.csv\r\n!SCL secret\r\n", gauge.Port.WrittenText);
    }

    [Fact]
    public void PasswordCheckTellsTheRightPasswordFromAWrongOne()
    {
        using var gauge = new Xp3iGauge(("?ICL", "1"), ("!RCL secret", "A,0"), ("!RCL", "P,0"));
        var xp3i = new Xp3iDevice(gauge.Port);

        var right = xp3i.ValidatePassword(new DeviceUpdateProperties { Password = "secret" });
        var wrong = xp3i.ValidatePassword(new DeviceUpdateProperties { Password = "guess" });

        // GaugeLocked is true for both calls because "?ICL" answers 1. Only the password decides
        // ValidPassword.
        Assert.Equal((true, true), (right.ValidPassword, right.GaugeLocked));
        Assert.Equal((false, true), (wrong.ValidPassword, wrong.GaugeLocked));
    }

    [Fact]
    public void UnconfiguredGaugeIsFoundOnItsUsbSerialPort()
    {
        // A unique port name keeps this registration apart from any other. It is unregistered in
        // finally even if the scan fails.
        var port = "XP3I-" + Guid.NewGuid().ToString("N");
        var plugged = StandInDevices.Register(port, new Dictionary<string, string> { ["DeviceID"] = port, ["PNPDeviceID"] = @"USB\VID_1FA2&PID_3003\" + port });
        try
        {
            var found = Assert.Single(new UnconfiguredXP3iScanner().ScanAsync(Array.Empty<string>()).Result, c => c.Connection.Connection == port);
            // The scanner sets up the connection with a "\r\n" line end and a 60 s timeout.
            Assert.Equal(("\r\n", 60000), (found.NewLine, found.TimeOut));
        }
        finally
        {
            StandInDevices.Unregister(plugged);
        }
    }

    [Fact]
    public void UnconfiguredGaugeTellsItsFirmwareAndTakesNewFirmwareInItsBootLoader()
    {
        var port = new ScriptedCommunication { Device = ScriptedCommunication.Ascii(("?VEX", "0.9.1\r\n")) };
        using var bootLoader = new UsbGauge(0x3103, new byte[] { 0, 0, 0, 0, 5, 0 });
        var file = Path.GetTempFileName();
        File.WriteAllBytes(file, XP3iAgent.XP3iAgentTests.DfuSe(0x08000000, new byte[] { 1, 2, 3 }));
        var gauge = new UnconfiguredXP3i(port);
        var progress = new List<ProgressEventArgs>();
        gauge.FirmwareUpdating += (_, e) => progress.Add(e);

        Assert.Equal("0.9.1", ((UnconfiguredXP3iConfiguration)gauge.ReadConfiguration()).FirmwareVersion);
        var result = gauge.UpdateFirmware(file);
        File.Delete(file);

        Assert.True(result.Success, result.Error);
        // Only "?VEX" and "!BOOT" go over the serial port; the image itself goes to the boot
        // loader.
        Assert.Equal("?VEX\r\n!BOOT\r\n", port.WrittenText);
        // One of the boot loader's writes must carry the image bytes {1, 2, 3} after its first
        // five bytes.
        Assert.Contains(bootLoader.Written, w => w.Skip(5).SequenceEqual(new byte[] { 1, 2, 3 }));
        Assert.All(progress, p => Assert.True(p.IsSuccess));
    }

    [Fact]
    public void SetSucceedsOnlyOnAnA0ReplyAndAnXReplyIsSentOnceMore()
    {
        // Trace: "!MSG HI" gets "X,1", so it is sent again and gets "A,0" (success). "!MDD 3" gets
        // " A,0" with a leading space and still succeeds. "!SZL 0.5" gets "B,0" and fails.
        var replies = new Queue<string>(new[] { "X,1", "A,0", " A,0", "B,0" });
        var port = new ScriptedCommunication { Device = _ => Encoding.ASCII.GetBytes(replies.Dequeue() + "\r\n") };
        var handler = new CommandHandler(port, new CommonDeviceCommunication(port));

        Assert.True(handler.SetMessageStore("HI").Success);
        Assert.True(handler.SetResolution(3).Success);
        Assert.False(handler.SetZeroLimit(0.5).Success);
        Assert.Equal("!MSG HI\r\n!MSG HI\r\n!MDD 3\r\n!SZL 0.5\r\n", port.WrittenText);
    }

    [Fact]
    public void RepliesAreReadWhateverLineEndTheyCarry()
    {
        var port = new ScriptedCommunication { Device = _ => Encoding.ASCII.GetBytes("1.2.3\n") };

        // A reply ending in a bare "\n" still yields "1.2.3".
        Assert.Equal("1.2.3", new CommandHandler(port, new CommonDeviceCommunication(port)).FirmWareVersion());
    }

    [Theory]
    [InlineData("2024-3-05T9:7", "2024-03-05T09:07:00")]
    [InlineData("no date", "9999-12-31T23:59:59.9999999")]
    public void LogDatesAreParsedFromTheGaugesFormat(string text, string expected)
    {
        // One-digit month, hour and minute fields still parse. Text that is not a date gives
        // DateTime.MaxValue.
        Assert.Equal(DateTime.Parse(expected), DataLogger.DateTimeParser(text, out _));
    }

    [Fact]
    public void ReplyThatPausesLongerThanTheReadTimeoutIsStillReadToItsEnd()
    {
        var port = new ScriptedCommunication { Device = ScriptedCommunication.Ascii(("?DLD", "Filename: RUN001.csv\r\n")) };
        var communication = new CommonDeviceCommunication(port);
        // The rest comes after a pause of 0.9 s, longer than the 200 ms read timeout.
        var rest = System.Threading.Tasks.Task.Run(async () =>
        {
            // The pause of 900 ms is longer than the 200 ms timeoutSafety passed below.
            await System.Threading.Tasks.Task.Delay(900);
            port.Feed(Encoding.ASCII.GetBytes("Size: 2048\r\nEnd of MetaData files."));
        });

        // The read goes on until the end marker arrives, and it joins both parts into one reply.
        var reply = communication.SendCommandToDeviceWithMultiLineResponse("?DLD", new List<string> { "End of MetaData files." },
            readByLines: false, timeoutSafety: 200);
        // Waiting on the feeding task makes any exception it threw fail the test.
        rest.Wait();

        Assert.Equal("Filename: RUN001.csv\r\nSize: 2048\r\nEnd of MetaData files.", reply);
    }
}
