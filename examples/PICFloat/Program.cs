using System;
using System.Globalization;
using Cyrivik.PICFloatConversion;

// Parsed invariantly so "-12.5" reads the same under any culture.
float value = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : -12.5f;
byte[] pic = PICFloatConverter.ToPICBytes(value);
Console.WriteLine($"{value.ToString(CultureInfo.InvariantCulture)} -> PIC bytes {BitConverter.ToString(pic).Replace('-', ' ')}");
// Converting back shows whether the value survives the round trip.
Console.WriteLine($"PIC bytes {BitConverter.ToString(pic).Replace('-', ' ')} -> {PICFloatConverter.ToFloat(pic).ToString(CultureInfo.InvariantCulture)}");
