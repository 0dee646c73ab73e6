/*
 * Converts hex text or character text into byte arrays.
 */
using System;
using RALMEFEN.Jallatix.Devices.Test;


namespace RALMEFEN.Jallatix.Devices.Helpers
{
    public class ValueConverters
    {

        public static byte[] HexStringToByteArray(string data)
        {
            // Spaces are dropped and odd-length text gets a leading zero, so "ABC" becomes 0x0A,
            // 0xBC.
            data = data.Replace(" ", "");
            if (data.Length % 2 != 0)
                data = data.Insert(0, "0");
            byte[] valueAsByte = new byte[data.Length / 2];
            // A pair that is not valid hex ends the conversion; bytes already converted are kept
            // and the rest stay zero.
            try
            {
                int i = 0;
                while (data.Length > 0)
                {
                    if (data.Length > 1)
                    {
                        string byteCombo = data.Substring(0, 2);
                        data = data.Substring(2);
                        valueAsByte[i++] = Convert.ToByte(byteCombo, 16);
                    }
                }
            }
            catch
            {
            }
            return valueAsByte;
        }

        public static byte[] AsciiStringToByteArray(string data)
        {
            byte[] valueAsByte = new byte[data.Length];
            char[] valueAsChar = data.ToCharArray();
            try
            {
                for (int i = 0; i < data.Length; i++)
                {
                    // Each char keeps only its low 8 bits, so 'A' gives 0x41.
                    valueAsByte[i] = (byte)valueAsChar[i];
                }

            }
            catch
            {
            }
            return valueAsByte;

        }
    }
    

}
