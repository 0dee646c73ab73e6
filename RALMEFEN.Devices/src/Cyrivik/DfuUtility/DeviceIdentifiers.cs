namespace Cyrivik.DfuUtility;

/// <summary>
/// USB ids of the instruments in their DFU boot loader.
/// </summary>
public static class DeviceIdentifiers
{
    public enum VID : ushort
    {
        Cyrivik = 0x1FA2,
        cyrivik_welvonogroup = Cyrivik
    }

    public enum PID : ushort
    {
        TestInstrument = 0x3103,
        tcm = 0x4103,
        DFE = 0x4104
    }
}
