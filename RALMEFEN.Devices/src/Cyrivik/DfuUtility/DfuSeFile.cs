/*
 * Parses a whole DfuSe image held in memory. Read checks the 11-byte prefix, the 16-byte suffix,
 * its CRC and the image size. It then walks each target's 274-byte header and copies the target's
 * elements into Elements as (address, data) pairs. VendorId and ProductId come from the suffix,
 * and Crc is the checksum that Read compares.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Cyrivik.DfuUtility;

/// <summary>
/// A DfuSe firmware file (prefix "DfuSe", targets of (address, data) elements, suffix "UFD" with a CRC).
/// </summary>
internal class DfuSeFile
{
    public ushort VendorId { get; private set; }

    public ushort ProductId { get; private set; }

    public List<(uint Address, byte[] Data)> Elements { get; } = new List<(uint, byte[])>();

    /// <summary>Reads and checks the file; throws InvalidDataException when it is not a sound DfuSe file.</summary>
    public static DfuSeFile Read(FileInfo file)
    {
        var bytes = File.ReadAllBytes(file.FullName);
        // The shortest accepted file is the 11-byte prefix plus the 16-byte suffix; byte 5 is the
        // format version and must be 1.
        if (bytes.Length < 11 + 16 || Encoding.ASCII.GetString(bytes, 0, 5) != "DfuSe" || bytes[5] != 1)
            throw new InvalidDataException("Not a DfuSe file");
        // suffix is the offset of the suffix: for a 1000-byte file it is 984, so "UFD" sits at 992
        // and byte 995 must hold the suffix length 16.
        var suffix = bytes.Length - 16;
        if (Encoding.ASCII.GetString(bytes, suffix + 8, 3) != "UFD" || bytes[suffix + 11] != 16)
            throw new InvalidDataException("The DFU suffix is missing");
        // The CRC covers every byte except the last four, which hold the CRC itself.
        if (Crc(bytes, bytes.Length - 4) != BitConverter.ToUInt32(bytes, bytes.Length - 4))
            throw new InvalidDataException("The file's CRC does not match");
        // The size field at offset 6 counts everything before the suffix, so it must equal that
        // offset.
        if (BitConverter.ToUInt32(bytes, 6) != suffix)
            throw new InvalidDataException("The image size does not match the file");

        // In the suffix the product id sits at +2 and the vendor id at +4.
        var dfu = new DfuSeFile { ProductId = BitConverter.ToUInt16(bytes, suffix + 2), VendorId = BitConverter.ToUInt16(bytes, suffix + 4) };
        var pos = 11;
        // Byte 10 holds the target count, and targets follow one another from offset 11.
        for (var target = 0; target < bytes[10]; target++)
        {
            if (Encoding.ASCII.GetString(bytes, pos, 6) != "Target")
                throw new InvalidDataException($"Target {target} is damaged");
            // The element count closes the 274-byte target header: the first target's count is
            // read at 281, and its first element starts at 285.
            var elements = BitConverter.ToUInt32(bytes, pos + 270);
            pos += 274;
            for (var i = 0; i < elements; i++)
            {
                var size = (int)BitConverter.ToUInt32(bytes, pos + 4);
                // Each element is a 4-byte address, a 4-byte size and that many data bytes; 2048
                // bytes starting at 285 end at 2341, which must not pass the suffix.
                if (pos + 8 + size > suffix)
                    throw new InvalidDataException($"Element {i} of target {target} runs past the image");
                dfu.Elements.Add((BitConverter.ToUInt32(bytes, pos), bytes.AsSpan(pos + 8, size).ToArray()));
                pos += 8 + size;
            }
        }

        return dfu;
    }

    /// <summary>The CRC-32 of the DFU suffix: reflected polynomial 0xEDB88320, start 0xFFFFFFFF, no final inversion.</summary>
    public static uint Crc(byte[] data, int length)
    {
        // Bits are shifted out low bit first; with length 0 the start value 0xFFFFFFFF comes back
        // unchanged.
        var crc = 0xFFFFFFFFu;
        for (var i = 0; i < length; i++)
        {
            crc ^= data[i];
            for (var bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }

        return crc;
    }
}
