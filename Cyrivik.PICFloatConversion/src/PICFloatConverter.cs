using System;
using System.Text;
namespace Cyrivik.PICFloatConversion
{
    /// <summary>
    /// This class is designated to convert an IEEE float type into a PIC Compatible
    /// format and back.
    /// 
    /// The conversion was taken from CANDEO Guide https://www.farnell.com/datasheets/2135222.pdf
    /// 
    /// Assumptions:
    /// 1) If needed, First and Second register are to be combined.
    /// 2) First and Second registers are to be presented in Big Indeed / Network Byte order, i.e.
    /// most significant byte first. 
    /// </summary>

    public static class PICFloatConverter
    {
        /// <summary>
        /// Converts a PIC number into a .Net float
        /// </summary>
        /// <param name="byteArray">A byte array. Usually data being read from PIC.
        /// <notes>
        /// * This array MUST be arranged in the Big Endian byte order, i.e. Most significant byte first.
        /// * This array MUST be 4 byte array (Funtion IsAvailable() returns 1 or 2, 2 meaning we would have 2 registers to combine for this data).
        /// </notes>
        /// </param>
        /// <remarks>
        /// PIC array is always expected to be bytes (byte1, byte2, byte3, byte4)
        /// while all .NET architectures expects byte arrays to be bytes (byte4, byte3, byte2, byte1).
        ///
        /// Technically the implementation is supposed to care about the bytes on a Big vs. Little Endian platform,
        /// but we don't expect to run this code on anything else but Intel/AMD platforms. Intel/ARM both are usually
        /// configured in Little Endian mode.
        /// </remarks>
        /// <returns>
        /// PIC number converted into a .NET float
        /// </returns>
        public static float ToFloat(byte[] byteArray)
        {

            // Only exactly four bytes are accepted. A longer buffer must go through the startIndex
            // overload, and a null array fails here before the length check can apply.
            if (byteArray.Length != 4)
            {
                throw new FormatException("Byte array should be 4 bytes long");
            }

            // A copy is reversed, not byteArray itself, so the caller's array keeps its order.
            byte[] reversedArray = new byte[4];
            // First we have to reverse the structure.
            Array.Copy(byteArray, reversedArray, 4);
            // Reversing the big-endian PIC bytes lets BitConverter read them as a UInt32 on a
            // little-endian host. On a big-endian host this step would scramble the value.
            Array.Reverse(reversedArray);

            // In this word the PIC layout has the exponent in bits 31..24, the sign in bit 23 and
            // the fraction in bits 22..0. IEEE has the sign in bit 31, the exponent in 30..23 and
            // the same fraction bits. The shifts below only move the sign and exponent between
            // these places.
            UInt32 bitsAsUint = BitConverter.ToUInt32(reversedArray, 0);
            //Extracting the sign bit to bit in IEEE 754
            UInt32 sign = (bitsAsUint & 0x00800000u) << 8;
            // 0x00800000 mask  :  0000 0000 1000 0000 0000 0000 0000 0000 

            // Extracting the exponent in Single Float mode to bit in IEEE 754
            UInt32 exponent = (bitsAsUint >> 1) & 0x7F800000u;
            // 0x7F800000 mask  :  0111 1111 1000 0000 0000 0000 0000 0000

            // Extracting the fraction to bit in IEEE 754
            UInt32 fraction = (bitsAsUint) & 0x007FFFFFu;
            // 0x007FFFFF mask  :  0000 0000 0111 1111 1111 1111 1111 1111 
            if (exponent == 0)
            {
                // An all-zero exponent is returned as zero whatever the sign and fraction bits.
                // This also covers the bytes ToPICBytes writes for 0.0f and -0.0f.
                return 0;
            }
            // GetBytes and ToSingle share the host byte order, so the assembled bits come back
            // unchanged as an IEEE single. For example, PIC bytes 7F 00 00 00 give 0x3F800000,
            // which is 1.0f.
            return BitConverter.ToSingle(((ReadOnlySpan<byte>)BitConverter.GetBytes(sign | exponent | fraction)).ToArray(),0);
        }

        /// <summary>
        /// Converts a PIC number into a .Net float
        /// </summary>
        /// <param name="b1">First byte of a PIC number. Usually data being read from PIC.
        /// <notes>
        /// * This byte is the most significant bit of a PIC number.</notes>
        /// </param>
        /// <param name="b2">Second byte of a PIC number. Usually data being read from PIC.</param>
        /// <param name="b3">Third byte of a PIC number. Usually data being read from PIC.</param>
        /// <param name="b4">Fourth byte of a PIC number. Usually data being read from PIC.
        /// <notes>
        /// * This byte is the least significant bit of a PIC number.</notes>
        /// </param>
        /// <remarks>
        /// PIC array is always expected to be bytes (byte1, byte2, byte3, byte4)
        /// while all .NET architectures expects byte arrays to be bytes (byte4, byte3, byte2, byte1).
        ///
        /// Technically the implementation is supposed to care about the bytes on a Big vs. Little Endian platform,
        /// but we don't expect to run this code on anything else but Intel/AMD platforms. Intel/ARM both are usually
        /// configured in Little Endian mode.
        /// </remarks>
        /// <returns>
        /// PIC number converted into a .NET float
        /// </returns>
        public static float ToFloat(byte b1, byte b2, byte b3, byte b4)
        {
            // The four bytes are taken in the order given, b1 as the most significant.
            return ToFloat(new byte[] { b1, b2, b3, b4 });
        }

        /// <summary>    
        /// Converts a PIC number into a .Net float
        /// </summary>
        /// <param name="byteArray">A byte array. Usually data being read from PIC.
        /// <notes>
        /// * This array MUST be arranged in the Big Endian byte order, i.e. Most significant byte first.
        /// * This array MUST be 4 byte array (Funtion IsAvailable() returns 1 or 2, 2 meaning we would have 2 registers to combine for this data).
        /// </notes>
        /// </param>/// 
        /// <param name="startIndex">The starting point of a PIC number. Usually data being read from PIC.
        /// <notes>
        /// * This array MUST be arranged in the Big Endian byte order, i.e. Most significant byte first.
        /// * This array MUST be 4 byte array (Funtion IsAvailable() returns 1 or 2, 2 meaning we would have 2 registers to combine for this data).
        /// </notes>
        /// </param>
        /// <returns>
        /// PIC number converted into a .NET float
        /// </returns>
        public static float ToFloat(byte[] byteArray, int startIndex)
        {

            // A four-byte slice is made so the length rule of ToFloat(byte[]) holds.
            byte[] temp = new byte[4];
            // Array.Copy throws if fewer than four bytes exist from startIndex onward. The copy
            // leaves the caller's buffer untouched.
            Array.Copy(byteArray, startIndex, temp, 0, 4);
            return ToFloat(temp);
        }
        /// <summary>    
        /// Converts a .Net float into a PIC number
        /// </summary>
        /// <param name="value">.Net float that is to be converted in a PIC number
        /// <notes>
        /// * This float must be in 32 bit float representation
        /// </notes>
        /// </param>/// 
        /// <remarks>
        /// .NET array is always expected to be bytes (byte4, byte3, byte2, byte1).
         ///  while all PIC architectures expects byte arrays to be bytes (byte1, byte2, byte3, byte4).
         /// 
        /// Technically the implementation is supposed to care about the bytes on a Big vs. Little Endian platform,
        /// but we don't expect to run this code on anything else but Intel/AMD platforms. Intel/ARM both are usually
        /// configured in Little Endian mode.
        /// </remarks>
        /// <returns>
        /// float number converted into a .PIC 
        /// </returns>
        public static byte[] ToPICBytes(float value)
        {
            // The float's bits are read in host order, so no reversal is needed before masking.
            UInt32 bitsAsUint = BitConverter.ToUInt32(BitConverter.GetBytes(value), 0);
            UInt32 sign = (bitsAsUint & 0x80000000u) >> 8;//0x80000000 mask  :  1000 0000 0000 0000 0000 0000 0000 0000

            // The shift and mask move IEEE exponent bits 30..23 up to bits 31..24. The shift
            // pushes the sign bit out of the word, so the sign is carried only by the line above,
            // which moves bit 31 down to bit 23. For example, 1.0f (0x3F800000) becomes 0x7F000000
            // and -1.0f becomes 0x7F800000.
            UInt32 exponent = ((bitsAsUint << 1) & 0xFF000000u);//0xFF000000 mask  :  1111 1111 0000 0000 0000 0000 0000 0000
            UInt32 fraction = bitsAsUint & 0x007FFFFFu;//0x007FFFFF mask  :  0000 0000 0111 1111 1111 1111 1111 1111

            // The three parts occupy separate bits, so OR joins them without overlap.
            byte[] output = BitConverter.GetBytes(sign | exponent | fraction);
            // Reversing puts the most significant byte first, as the PIC expects. For example,
            // 1.0f is written as 7F 00 00 00.
            Array.Reverse(output);
            return output;
        }
        /// <summary>    
        /// Converts a .Net float to PIC byte array save into the byte arrar
        /// </summary>
        /// <param name="value">.Net float that is to be converted in a PIC number
        /// <notes>
        /// * This float must be in 32 bit float representation
        /// </notes>
        /// </param>
        /// <param name="destinationArray">A byte array. Where after the two bytes are readed in desired footprint.
        /// <notes>
        /// * This array MUST be arranged in the Big Endian byte order, i.e. Most significant byte first.
        /// * This array MUST be 4 byte array (Funtion IsAvailable() returns 1 or 2, 2 meaning we would have 2 registers to combine for this data).
        /// </notes>
        /// </param>/// 
        public static void ToPICBytes(float value, byte[] destinationArray, int destinationStartPosition)
        {
            // The four big-endian bytes overwrite destinationArray from destinationStartPosition.
            // Array.Copy throws if fewer than four places remain there.
            Array.Copy(ToPICBytes(value), 0, destinationArray, destinationStartPosition, 4);
        }
    }
}
