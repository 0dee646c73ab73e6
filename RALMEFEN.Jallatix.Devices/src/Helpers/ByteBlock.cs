/*
 * Wraps a single List<byte> and exposes it both as an IList<byte> and through typed helpers. The
 * Append overloads turn values into bytes: numbers go through BitConverter, and strings are
 * handled as hex text, one byte per character, or the low byte of each UTF-16 unit. The readers
 * reverse this. GetSubString and ToString render hex text, ToAsciiString and the static To*
 * methods reinterpret bytes from offset 0, and GetSubData and GetSubNullTerminatedData copy ranges
 * into new blocks. Replace combines both directions: it renders the block as hex text, edits the
 * text and parses it back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using NLog;


namespace RALMEFEN.Jallatix.Devices.Helpers
{
    /// <summary>
    /// A growable byte list with typed append helpers; numeric appends use BitConverter, so byte
    /// order follows the machine.
    /// </summary>
    public class ByteBlock : IList<byte>
    {
        #region Member Variables

        /// <summary>
        /// Holds every byte of the block; all IList members and appends work on this list, and a
        /// hex string append swaps in a new list instance.
        /// </summary>
        List<byte> _data;

        #endregion

        static Logger _logger = LogManager.GetCurrentClassLogger();

        #region Constructors

        public ByteBlock()
        {
            _data = new List<byte>();
        }

        /// <summary>
        /// ToList copies the array into a new list, so later changes to the caller's array do not
        /// reach the block.
        /// </summary>
        public ByteBlock(byte[] data)
        {
            _data = data.ToList();
        }

        /// <summary>
        /// Chaining to this() creates _data before Append runs; the default Binary format keeps one
        /// low byte per character.
        /// </summary>
        public ByteBlock(string data, EFormat content = EFormat.Binary):this()
        {
            Append(data, content);
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// The switch follows the given typeCode, not the runtime type of value, and converts with
        /// Convert. Boolean becomes one byte (1 or 0), Char becomes two bytes, and Decimal is
        /// widened to an 8-byte double. TypeCode.Empty has no case, so it appends nothing.
        /// </summary>
        public void Append(object value, TypeCode typeCode)
        {
            switch (typeCode)
            {
                case TypeCode.Boolean:
                case TypeCode.Byte:
                    Append(Convert.ToByte(value));
                    break;
                case TypeCode.Char:
                    Append(Convert.ToUInt16(value));
                    break;
                case TypeCode.Double:
                case TypeCode.Decimal:
                    Append(Convert.ToDouble(value));
                    break;
                case TypeCode.Int16:
                    Append(Convert.ToInt16(value));
                    break;
                case TypeCode.Int32:
                    Append(Convert.ToInt32(value));
                    break;
                case TypeCode.Int64:
                    // 64-bit integers are written as 4-byte floats, so large values lose
                    // precision.
                    Append((float)Convert.ToInt64(value));
                    break;
                case TypeCode.SByte:
                    // SByte is widened to a 2-byte short rather than written as one byte.
                    Append((short)Convert.ToSByte(value));
                    break;
                case TypeCode.Single:
                    Append((Convert.ToSingle(value)));
                    break;
                case TypeCode.String:
                    Append(value.ToString(), EFormat.Binary);
                    break;
                case TypeCode.UInt16:
                    Append(Convert.ToUInt16(value));
                    break;
                case TypeCode.UInt32:
                    Append(Convert.ToUInt32(value));
                    break;
                case TypeCode.UInt64:
                    // Like Int64, a 64-bit unsigned value is narrowed to a 4-byte float.
                    Append((float)Convert.ToUInt64(value));
                    break;
                case TypeCode.Object:
                case TypeCode.DBNull:
                case TypeCode.DateTime:
                    throw new NotSupportedException($"Cannot append {typeCode} type");
            }
        }

        /// <summary>
        /// Any exception during conversion is swallowed, leaving the block as it was before the
        /// failing step.
        /// </summary>
        void Append(string data, EFormat contentType)
        {
            try
            {
                if (contentType == EFormat.Hex)
                {
                    // Spaces and 0x prefixes are stripped and an odd length is left-padded with 0,
                    // so "ABC" parses as "0ABC".
                    data = data.Replace(" ", "");
                    data = data.Replace("0x", "");
                    data = data.Replace("0X", "");
                    if (data.Length % 2 != 0)
                        data = "0" + data;
                    // Hex replaces the existing contents rather than appending, and stores the
                    // bytes in reversed order.
                    _data = ValueConverters.HexStringToByteArray(data).Reverse().ToList();
                }
                else if (contentType == EFormat.Ascii)
                {
                    AppendAsciiString(data);
                }
                else
                {
                    // Keeps only the low byte of each UTF-16 character, so characters above 0xFF
                    // lose their high byte.
                    byte[] tempvalue = Encoding.BigEndianUnicode.GetBytes(data);
                    for (int i = 0; i < tempvalue.Count(); i++)
                    {
                        // BigEndianUnicode writes each character high byte first, so the odd
                        // indexes hold the low bytes; for example "AB" encodes as 00 41 00 42 and
                        // appends 41 42.
                        if ((i + 1) % 2 == 0)
                            Append(tempvalue[i]);
                    }
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// A single byte is wrapped in an array so that every append ends in Append(byte[]).
        /// </summary>
        public void Append(byte value)
        {
            Append(new byte[] { value });
        }

        public void Append(ushort value)
        {
            Append(BitConverter.GetBytes(value));
        }
        public void Append(uint value)
        {
            Append(BitConverter.GetBytes(value));
        }
        public void Append(short value)
        {
            Append(BitConverter.GetBytes(value));
        }
        public void Append(int value)
        {
            Append(BitConverter.GetBytes(value));
        }
        /// <summary>
        /// Every typed append funnels into this AddRange, the single point where bytes join the
        /// list.
        /// </summary>
        public void Append(byte[] data)
        {
            _data.AddRange(data);
        }
        public void Append(float value)
        {
            Append(BitConverter.GetBytes(value));
        }
        public void Append(double value)
        {
            Append(BitConverter.GetBytes(value));
        }
        /// <summary>
        /// Always uses the Binary rule, so exceptions from the conversion are swallowed rather than
        /// thrown.
        /// </summary>
        public void Append(string value)
        {
            Append(value, EFormat.Binary);
        }

        /// <summary>
        /// Produces exactly one byte per character. When called directly it is outside the
        /// swallowing try block, so a null string throws here.
        /// </summary>
        public void AppendAsciiString(string data)
        {
            byte[] tempvalue = new byte[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                // Casts each char to a byte, keeping only its low 8 bits.
                tempvalue[i] = (byte)data[i];
            }
            Append(tempvalue);
        }

        public void Append(ByteBlock byteBlock)
        {
            // ToByteArray takes a snapshot first, so appending a block to itself doubles it
            // instead of looping.
            Append(byteBlock.ToByteArray());
        }

        /// <summary>
        /// Any out-of-range index is reported as a generic exception instead of the list's own.
        /// </summary>
        public ByteBlock GetSubData(int start, int length)
        {
            // For example, start 2 and length 3 on a 5-byte block copies indexes 2 to 4. A length
            // of zero gives an empty block, and a negative length fails at the array allocation
            // and is reported through the same generic exception.
            byte[] newblock = null;
            try
            {
                newblock = new byte[length];
                for (int i = 0; i < length; i++)
                {
                    newblock[i] = _data[start + i];
                }
            }
            catch (System.Exception)
            {
                throw new System.Exception("GetSubString called with invalid parameters");
            }
            return new ByteBlock(newblock);
        }

        /// <summary>
        /// Copies up to length bytes, stopping after a zero byte (which is kept) or at the last
        /// byte of the block.
        /// </summary>
        public ByteBlock GetSubNullTerminatedData(int start, int length)
        {
            byte[] newblock = null;
            try
            {
                newblock = new byte[length];
                for (int i = 0; i < length; i++)
                {
                    var index = start + i;
                    newblock[i] = _data[index];
                    // For block 41 42 00 43 with start 0 and length 4, the copy stops at the zero
                    // and is resized to 3 bytes. For a 3-byte block with no zero, start 1 and
                    // length 5 stop at index 2 and give 2 bytes.
                    if (newblock[i] == 0 || index >= _data.Count() - 1)
                    {
                        Array.Resize(ref newblock, i + 1);
                        break;
                    }
                }
            }
            catch (System.Exception)
            {
                throw new System.Exception("GetSubString called with invalid parameters");
            }
            return new ByteBlock(newblock);
        }

        /// <summary>
        /// Works on the space-separated hex text, so a pattern match is aligned to the text form;
        /// the result is rebuilt by parsing the hex text back into bytes.
        /// </summary>
        public ByteBlock Replace(byte[] src, byte[] dest)
        {
            string byteBlockAsStr;
            ByteBlock sourceByteBlock,

            destinationByteBlock;
            // Each byte becomes two uppercase hex digits followed by a space, so a pattern such as
            // "02" only matches whole tokens.
            byteBlockAsStr = GetSubString(0, Length);
            sourceByteBlock = new ByteBlock(src);
            destinationByteBlock = new ByteBlock(dest);
            // The Hex parse strips the spaces and stores the bytes reversed, and the outer Reverse
            // restores the order. For example, "01 02" parses to 02 01 and is returned as 01 02.
            return new ByteBlock(new ByteBlock(byteBlockAsStr.Replace(sourceByteBlock.ToString(), destinationByteBlock.ToString()), EFormat.Hex).Reverse().ToArray());
        }



        public IEnumerator<byte> GetEnumerator()
        {
            return _data.GetEnumerator();
        }

        /// <summary>
        /// An empty block gives an empty string. Passing this text to the string constructor with
        /// EFormat.Hex gives the bytes back in reversed order.
        /// </summary>
        public override string ToString()
        {
            // Renders the bytes as space-separated uppercase hex, for example "01 0A FF".
            return GetSubString(0, Length);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        /// <summary>
        /// Every case decodes from offset 0 and ignores bytes past the width it needs; a block
        /// shorter than that width makes BitConverter throw. Numbers are formatted with the
        /// invariant culture, so decimals always use a dot.
        /// </summary>
        public string ToAsciiString(TypeCode typeCode)
        {
            string resultString = string.Empty;
            switch (typeCode)
            {
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.Char:
                    // All three single-byte type codes are read as a 2-byte char, so the block
                    // needs at least two bytes even for Byte.
                    resultString = BitConverter.ToChar(_data.ToArray(), 0).ToString();
                    break;
                case TypeCode.Double:
                case TypeCode.Decimal:
                    resultString = BitConverter.ToDouble(_data.ToArray(), 0).ToString(CultureInfo.InvariantCulture);
                    break;
                case TypeCode.Int16:
                    resultString = BitConverter.ToInt16(_data.ToArray(), 0).ToString(CultureInfo.InvariantCulture);
                    break;
                case TypeCode.Int32:
                    resultString = BitConverter.ToInt32(_data.ToArray(), 0).ToString(CultureInfo.InvariantCulture);
                    break;
                case TypeCode.Int64:
                    resultString = BitConverter.ToInt64(_data.ToArray(), 0).ToString(CultureInfo.InvariantCulture);
                    break;
                case TypeCode.Single:
                    resultString = BitConverter.ToSingle(_data.ToArray(), 0).ToString(CultureInfo.InvariantCulture);
                    break;
                case TypeCode.String:
                    // Decodes the whole block as UTF-8, which differs from the Binary append rule,
                    // so bytes above 0x7F can come back as different characters.
                    resultString = Encoding.UTF8.GetString(_data.ToArray());
                    break;
                case TypeCode.UInt16:
                    resultString = BitConverter.ToUInt16(_data.ToArray(), 0).ToString(CultureInfo.InvariantCulture);
                    break;
                case TypeCode.UInt32:
                    resultString = BitConverter.ToUInt32(_data.ToArray(), 0).ToString(CultureInfo.InvariantCulture);
                    break;
                case TypeCode.UInt64:
                    resultString = BitConverter.ToUInt64(_data.ToArray(), 0).ToString(CultureInfo.InvariantCulture);
                    break;
                default:
                    throw new NotSupportedException($"Doesn't support {typeCode}");
            }

            return resultString;
        }

        /// <summary>
        /// Returns null rather than throwing when the range runs past the end.
        /// </summary>
        public string GetSubString(int start, int count)
        {
            // For example, bytes 0A FF with count 2 build "0A FF " and are trimmed to "0A FF". A
            // count of zero gives "", and a negative start also returns null.
            try
            {
                string result = "";
                for (int i = start; i < start + count; i++)
                {
                    result += _data[i].ToString("X2") + " ";
                }

                return result.TrimEnd();
            }
            catch (System.Exception)
            {
                return null;
            }
        }


        #endregion

        #region Properties

        public int Length
        {

            // Same value as Count; both read the list size directly.
            get { return _data.Count; }
        }

        public byte GetAt(int pos)
        {
            // Behaves like the indexer getter and throws for a position outside the block.
            return _data[pos];
        }

        public byte[] ToByteArray()
        {
            return _data.ToArray();
        }



        /// <summary>
        /// These static decoders mirror the Append overloads: they read from index 0 in machine
        /// byte order, ignore extra bytes, and throw when the array is too short.
        /// </summary>
        public static ushort ToUShort(byte[] byteArray)
        {
            return BitConverter.ToUInt16(byteArray, 0);
        }

        public static short ToShort(byte[] byteArray)
        {
            return BitConverter.ToInt16(byteArray, 0);
        }

        public static int ToInt(byte[] byteArray)
        {
            return BitConverter.ToInt32(byteArray, 0);
        }

        public static uint ToUInt(byte[] byteArray)
        {
            return BitConverter.ToUInt32(byteArray, 0);
        }

        public static float ToFloat(byte[] byteArray)
        {
            return BitConverter.ToSingle(byteArray, 0);
        }

        public static double ToDouble(byte[] byteArray)
        {
            return BitConverter.ToDouble(byteArray, 0);
        }

        public void Add(byte item)
        {
            // Routes IList additions through Append, so they reach the list by the same path as
            // typed appends.
            Append(item);
        }

        public void Clear()
        {
            _data.Clear();
        }

        public bool Contains(byte item)
        {
            return _data.Contains(item);
        }

        public void CopyTo(byte[] array, int arrayIndex)
        {
            _data.CopyTo(array, arrayIndex);
        }

        public bool Remove(byte item)
        {
            // Removes only the first matching byte and returns false when none is present.
            return _data.Remove(item);
        }

        public int Count
        {
            get { return _data.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public int IndexOf(byte item)
        {
            return _data.IndexOf(item);
        }

        public void Insert(int index, byte item)
        {
            // Shifts every later byte up by one index.
            _data.Insert(index, item);
        }

        public void RemoveAt(int index)
        {
            _data.RemoveAt(index);
        }

        public byte this[int index]
        {
            get { return _data[index]; }
            set { _data[index] = value; }
        }

        #endregion

        /// <summary>
        /// An empty prefix always matches; a prefix longer than the block never does.
        /// </summary>
        public bool StartsWith(ByteBlock byteBlock)
        {
            bool result = true;
            // For block 01 02 03, prefix 01 02 gives true. Prefix 01 03 stops at i = 1 and gives
            // false.
            if (_data.Count >= byteBlock.Count)
            {
                for (int i = 0; i < byteBlock.Count; i++)
                {
                    if (_data[i] != byteBlock[i])
                    {
                        result = false;
                        break;
                    }
                        
                }
            }
            else
                result = false;
            return result;
        }
    }
}
