using Cyrivik.PICFloatConversion;
using Xunit;

namespace Jallatix.Tests.PICFloatConversion
{
    public class PICFloatConverterTests
    {
        [Fact]
        public void KnownValueConvertsBothWays()
        {
            // 1.0 is exponent byte 0x7F with a zero mantissa.
            Assert.Equal(new byte[] { 0x7F, 0x00, 0x00, 0x00 }, PICFloatConverter.ToPICBytes(1.0f));
            Assert.Equal(1.0f, PICFloatConverter.ToFloat(0x7F, 0x00, 0x00, 0x00));
            Assert.Equal(12.5f, PICFloatConverter.ToFloat(PICFloatConverter.ToPICBytes(12.5f)));
        }

        [Fact]
        public void NegativeSignIsBit23()
        {
            // Only the sign bit, 0x80 in the second byte, differs from 1.0.
            Assert.Equal(new byte[] { 0x7F, 0x80, 0x00, 0x00 }, PICFloatConverter.ToPICBytes(-1.0f));
            Assert.Equal(-3.75f, PICFloatConverter.ToFloat(PICFloatConverter.ToPICBytes(-3.75f)));
        }

        [Fact]
        public void ZeroIsAllZeroBytes()
        {
            Assert.Equal(new byte[4], PICFloatConverter.ToPICBytes(0f));
            // A zero exponent byte reads as 0 whatever the other three bytes hold.
            Assert.Equal(0f, PICFloatConverter.ToFloat(new byte[] { 0x00, 0x80, 0x12, 0x34 }));
        }

        [Fact]
        public void OnlyFourBytesAreAccepted()
        {
            // Five bytes are refused, while the offset overloads read and write exactly four bytes
            // starting at index 2.
            Assert.Throws<System.FormatException>(() => PICFloatConverter.ToFloat(new byte[5]));
            var buffer = new byte[6];
            PICFloatConverter.ToPICBytes(1.0f, buffer, 2);
            Assert.Equal(1.0f, PICFloatConverter.ToFloat(buffer, 2));
        }
    }
}
