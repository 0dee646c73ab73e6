namespace RALMEFEN.Jallatix.Devices.Helpers
{
    /// <summary>
    /// The frame checksum: the two's complement of the 8-bit sum of the bytes (a longitudinal
    /// redundancy check), so the bytes and the checksum add up to zero.
    /// </summary>
    public static class Checksum
    {
        public static byte Calculate(byte[] data, int start)
        {
            byte sum = 0;
            for (var i = start; i < data.Length; i++)
                sum += data[i];
            return (byte)-sum;
        }
    }
}
