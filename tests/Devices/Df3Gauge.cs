using System;
using System.Collections.Generic;
using System.Linq;
using RALMEFEN.Jallatix.Devices.Helpers;

namespace Jallatix.Tests.Devices;

/// <summary>
/// The DF3 side of the binary protocol: a frame [address 16][command][length][payload][checksum] is
/// answered with the payload set for its command, or a one-byte acknowledgement.
/// </summary>
internal static class Df3Gauge
{
    public static byte[] Frame(byte command, params byte[] payload)
    {
        var frame = new byte[] { 16, command, (byte)payload.Length }.Concat(payload).ToArray();
        return frame.Append(Checksum.Calculate(frame, 0)).ToArray();
    }

    public static ScriptedCommunication Port(Dictionary<byte, byte[]> replies) => new ScriptedCommunication
    {
        Device = w => Frame(w[1], replies.TryGetValue(w[1], out var payload) ? payload : new byte[] { 0 })
    };

    public static Dictionary<byte, byte[]> Replies(string unit = "N") => new Dictionary<byte, byte[]>
    {
        [0x5E] = System.Text.Encoding.ASCII.GetBytes(unit),
        [0x62] = new byte[] { 1, 0, 0, 0 },
    };
}
