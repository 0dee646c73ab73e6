/*
 * Runs TCMDevice against a pseudo-terminal whose scripted device answers each known command, then
 * checks what was read and what was written. An acknowledged command is sent once, a gauge behind
 * the stand is read through loopback commands, and a factory test with an unknown name fails
 * without sending a run command. Count tells how often a command reached the stand.
 */
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using RALMEFEN.Communication;
using RALMEFEN.Devices.Factory;
using RALMEFEN.Jallatix.Devices;
using Xunit;

namespace Jallatix.Tests.Devices;

[Collection("Devices")]
public class TcmTests
{
    // As TCMScanner opens a stand, but with DTR off (a pseudo-terminal cannot set it) and a read
    // timeout that allows for a loaded machine.
    private static TCMComCommunication Stand(PtyPort pty) =>
        new TCMComCommunication(new ComPortConnection(pty.PortName, 115200) { DataBits = 8, Parity = Parity.None, Handshake = Handshake.None }) { NewLine = "\r\n", TimeOut = 1500 };

    /// <summary>
    /// Escape is needed because commands such as [RZ] and *STATE? contain regex metacharacters;
    /// unescaped, [RZ] would match a single R or Z.
    /// </summary>
    private static int Count(PtyPort pty, string command) => Regex.Matches(pty.Received.ToString(), Regex.Escape(command)).Count;

    [Fact]
    public void AsciiCommandIsSentOnceWhenTheStandAcknowledgesIt()
    {
        // Each stand reply starts with the A,0 acknowledgement, and multi-line replies end with an
        // EOF line. The same three opening replies are scripted in every test here.
        using var pty = new PtyPort { Device = PtyPort.Script(("MN?", "A,0\r\nTCM-125S\r\nEOF\r\n"), ("SN?", "A,0\r\n1234\r\nEOF\r\n"), ("*DF2", "A,0\r\n"), ("[RZ]", "A,0\r\n")) };
        var tcm = new TCMDevice("TCM", Stand(pty));
        tcm.Connect(false);

        tcm.ReturnToZero();

        Assert.Equal("TCM-125S", tcm.ReadConfiguration().Model);
        // [RZ] is sent only once, because A,0 acknowledges it.
        Assert.Equal(1, Count(pty, "[RZ]\r\n"));
        tcm.Disconnect();
    }

    [Fact]
    public void GaugeBehindTheStandIsReadInAsciiThroughTheLoopback()
    {
        // Loopback commands, ending in !, are answered by the gauge in plain lines, with no A,0 or
        // EOF.
        using var pty = new PtyPort { Device = PtyPort.Script(("MN?", "A,0\r\nTCM-125S\r\nEOF\r\n"), ("SN?", "A,0\r\n1234\r\nEOF\r\n"), ("*DF2", "A,0\r\n"),
            ("DM!G", "DF3-100 12345 N\r\n"), ("UC 0!", "N\r\n"), ("GCS!", "0\r\n"), ("RB 0!", "1.5,2.25\r\n")) };
        var tcm = new TCMDevice("TCM", Stand(pty));
        tcm.Connect(false);

        var reading = tcm.Measurement.GetCurrentReading();

        // The source is named by the gauge's reply to DM!G.
        Assert.Equal("DF3-100 12345 N", tcm.AttachedDataSources[0].Name);
        Assert.Equal(1.5, reading.PrimaryLoad.Value);
        // The RB 0! reply 1.5,2.25 splits at the comma into load and extension.
        Assert.Equal(2.25, reading.PrimaryExtension.Value);
        tcm.Disconnect();
    }

    [Fact]
    public void FactoryTestWithAnUnknownNameFailsAtOnceAndSendsNoRunCommand()
    {
        using var pty = new PtyPort { Device = PtyPort.Script(("MN?", "A,0\r\nTCM-125S\r\nEOF\r\n"), ("SN?", "A,0\r\n1234\r\nEOF\r\n"), ("*DF2", "A,0\r\n"),
            ("T?0", "A,0\r\nT0 - Motor Drive\r\nEOF\r\n"), ("T?1", "A,0\r\nN/A\r\nEOF\r\n"), ("*STATE?", "A,0\r\nFACT\r\nEOF\r\n"), ("T!", "N,0\r\n")) };
        var tcm = new TCMDevice("TCM", Stand(pty));
        tcm.Connect(false);
        try
        {
            var factoryTest = ((IFactoryConfiguration)tcm.ReadConfiguration()).Test;

            // Runs on another task so that a hang fails the wait instead of blocking the test.
            var run = Task.Run(() => factoryTest.RunTest("No Such Test"));

            // Sent as T!-1, the run would wait for a PASS or FAIL line that never comes.
            Assert.True(run.Wait(15000), "RunTest is still waiting for the result of an unknown test");
            Assert.False(run.Result);
            Assert.Equal(0, Count(pty, "T!"));
        }
        finally
        {
            // Disconnecting in finally releases the port even when an assert fails.
            tcm.Disconnect();
        }
    }
}
