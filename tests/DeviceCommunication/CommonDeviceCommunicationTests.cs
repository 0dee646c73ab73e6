extern alias Cdc;
using System.Collections.Generic;
using System.Text;
using Jallatix.Tests.Devices;
using Xunit;
using Communication = Cdc::CommonDeviceCommunication.CommonDeviceCommunication;

// 007's namespace bears its class's name; its reference has the alias Cdc so that the name does not hide 002's class
// of the same name in the other tests.
namespace Jallatix.Tests.DeviceCommunication;

public class CommonDeviceCommunicationTests
{
    [Fact]
    public void RefusedReplyIsSentOnceMore()
    {
        var replies = new Queue<string>(new[] { "N,0\r\n", "A,0\r\n" });
        var port = new ScriptedCommunication { Device = _ => Encoding.ASCII.GetBytes(replies.Dequeue()) };

        Assert.Equal("A,0", new Communication(port).SendCommandToDevice("!AVG 1"));
        Assert.Equal("!AVG 1\r\n!AVG 1\r\n", port.WrittenText);
    }

    [Fact]
    public void MultiLineReplyIsReadUpToItsEndMarker()
    {
        var port = new ScriptedCommunication { Device = ScriptedCommunication.Ascii(("?GEU", "PSI, BAR\r\nEOU\r\nleft over\r\n")) };

        Assert.Equal("PSI, BAREOU", new Communication(port).SendCommandToDeviceWithMultiLineResponse("?GEU", new List<string> { "EOU" }));
        Assert.Equal("", port.ReadExisting());
    }
}
