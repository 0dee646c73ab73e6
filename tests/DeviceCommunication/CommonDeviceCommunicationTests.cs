/*
 * Checks CommonDeviceCommunication against scripted port replies. A refused reply makes it write
 * the command again, a multi-line reply is gathered up to an end marker, and a reply that arrives
 * in two parts is still read whole.
 */
extern alias Cdc;
using System.Collections.Generic;
using System.Text;
using Jallatix.Tests.Devices;
using Xunit;
using Communication = Cdc::CommonDeviceCommunication.CommonDeviceCommunication;

// CommonDeviceCommunication's namespace bears its class's name; its reference has the alias Cdc so that the name does not hide RALMEFEN.Devices.XP3i's class
// of the same name in the other tests.
namespace Jallatix.Tests.DeviceCommunication;

public class CommonDeviceCommunicationTests
{
    [Fact]
    public void RefusedReplyIsSentOnceMore()
    {
        // The first reply, N,0, refuses the command and the second, A,0, accepts it. A third write
        // would find the queue empty and throw.
        var replies = new Queue<string>(new[] { "N,0\r\n", "A,0\r\n" });
        var port = new ScriptedCommunication { Device = _ => Encoding.ASCII.GetBytes(replies.Dequeue()) };

        // The accepted reply comes back without its line ending.
        Assert.Equal("A,0", new Communication(port).SendCommandToDevice("!AVG 1"));
        Assert.Equal("!AVG 1\r\n!AVG 1\r\n", port.WrittenText);
    }

    [Fact]
    public void MultiLineReplyIsReadUpToItsEndMarker()
    {
        var port = new ScriptedCommunication { Device = ScriptedCommunication.Ascii(("?GEU", "PSI, BAR\r\nEOU\r\nleft over\r\n")) };

        // Lines are joined with nothing between them and the end marker line is kept, so PSI, BAR
        // and EOU give PSI, BAREOU.
        Assert.Equal("PSI, BAREOU", new Communication(port).SendCommandToDeviceWithMultiLineResponse("?GEU", new List<string> { "EOU" }));
        // Text after the end marker is not left in the port for the next command.
        Assert.Equal("", port.ReadExisting());
    }

    [Fact]
    public void ReplyThatPausesLongerThanTheReadTimeoutIsStillReadToItsEnd()
    {
        var port = new ScriptedCommunication { Device = ScriptedCommunication.Ascii(("?DLD", "Filename: RUN001.csv\r\n")) };
        // The first part of the reply is answered at once, and the second part arrives 1500 ms
        // after the command from another task.
        var rest = System.Threading.Tasks.Task.Run(async () =>
        {
            await System.Threading.Tasks.Task.Delay(1500);
            port.Feed(Encoding.ASCII.GetBytes("Size: 2048\r\nEnd of MetaData files."));
        });

        // With readByLines false, the line endings stay in the reply.
        var reply = new Communication(port).SendCommandToDeviceWithMultiLineResponse("?DLD", new List<string> { "End of MetaData files." }, readByLines: false);
        rest.Wait();

        Assert.Equal("Filename: RUN001.csv\r\nSize: 2048\r\nEnd of MetaData files.", reply);
    }
}
