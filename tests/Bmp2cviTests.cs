using System;
using System.IO;
using System.Linq;
using Xunit;

// Every test that redirects Console.Out stays in this class, since xunit runs classes in parallel.
public class Bmp2cviTests : IDisposable
{
	private string dir = Directory.CreateTempSubdirectory("bmp2cvi").FullName;

	public void Dispose()
	{
		Directory.Delete(dir, true);
	}

	/// <summary>
	/// Writes a BMP whose info header takes infoSize bytes, zeros past the first 40; pixels are
	/// B,G,R bytes, bottom row first.
	/// </summary>
	private string WriteBmp(string magic, int width, int height, int depth, byte[] pixels, int infoSize = 40)
	{
		byte[] data = new byte[14 + infoSize + pixels.Length];
		data[0] = (byte)magic[0];
		data[1] = (byte)magic[1];
		BitConverter.GetBytes(data.Length).CopyTo(data, 2);
		data[10] = (byte)(14 + infoSize);
		data[14] = (byte)infoSize;
		BitConverter.GetBytes(width).CopyTo(data, 18);
		BitConverter.GetBytes(height).CopyTo(data, 22);
		data[26] = 1;
		data[28] = (byte)depth;
		pixels.CopyTo(data, 14 + infoSize);
		string path = Path.Combine(dir, "image.bmp");
		File.WriteAllBytes(path, data);
		return path;
	}

	private static byte[] Pixels(int count, params byte[] bgr)
	{
		return Enumerable.Repeat(bgr, count).SelectMany(p => p).ToArray();
	}

	private static string Run(params string[] args)
	{
		TextWriter console = Console.Out;
		StringWriter output = new StringWriter();
		Console.SetOut(output);
		try
		{
			typeof(Utils).Assembly.EntryPoint.Invoke(null, new object[] { args });
		}
		finally
		{
			Console.SetOut(console);
		}
		return output.ToString();
	}

	// 8x2: a top row of grey 128 (averaged from 64,128,192) over a white bottom row. Grey 128 gives
	// codes 0,1,0,1.. ordered (thresholds 0,48,12,60,.. against 32), 1,2,1,2.. diffused (error -43
	// then 0) and 1 undithered; white gives 0. The frame is two bytes of the top row then 00 00, the
	// fill byte is 00 (a tie keeps the lowest byte), and delta 1 wins: a run of 2 then a skip of 2.
	// The pixels are found at the file header's offset, also past a 124-byte info header.
	[Theory]
	[InlineData(null, "Ordered dithering", "11")]
	[InlineData("-ordered", "Ordered dithering", "11")]
	[InlineData("-diffuse", "Diffusing", "66")]
	[InlineData("-nodither", "No Dither", "55")]
	[InlineData(null, "Ordered dithering", "11", 124)]
	public void ConvertWritesTheSmallestEncoding(string option, string method, string topRow, int infoSize = 40)
	{
		string bmp = WriteBmp("BM", 8, 2, 24, Pixels(8, 255, 255, 255).Concat(Pixels(8, 64, 128, 192)).ToArray(), infoSize);

		string output = Run(option == null ? new[] { bmp } : new[] { option, bmp });

		Assert.Contains(": 8 x 2 x 24", output);
		Assert.Contains("Method: " + method, output);
		Assert.Contains("+ Delta 1 Size: 3 bytes", output);
		Assert.Equal("6376696D00080002637664310002000000000003" + "02" + topRow + "FE",
			Convert.ToHexString(File.ReadAllBytes(bmp + ".cvi")));
	}

	// One white byte: delta 1 and delta 2 take 1 byte, no fewer than the raw frame, so it goes raw.
	[Fact]
	public void ConvertStoresRawWhenNothingIsSmaller()
	{
		string bmp = WriteBmp("BM", 4, 1, 24, Pixels(4, 255, 255, 255));

		Assert.Contains("+ Uncompressed Size: 1 bytes", Run(bmp));
		Assert.Equal("6376696D00040001637664310000000000000001" + "00",
			Convert.ToHexString(File.ReadAllBytes(bmp + ".cvi")));
	}

	[Fact]
	public void NoArgumentsPrintsUsage()
	{
		string output = Run();

		Assert.Contains("Usage: bmp2cvi [option] myfile.bmp", output);
		Assert.Contains("Options: -nodither , -ordered (default), -diffuse", output);
		Assert.Empty(Directory.GetFiles(dir));
	}

	[Theory]
	[InlineData(null, 8, 24, "Could not find the file [")]
	[InlineData("XM", 8, 24, "This file does not look like a bitmap image...")]
	[InlineData("BM", 6, 24, "The width should be divisible by 4)")]
	[InlineData("BM", 8, 8, "Images should be 24bit colour.")]
	public void BadInputIsRefused(string magic, int width, int depth, string message)
	{
		string bmp = magic == null ? Path.Combine(dir, "missing.bmp")
			: WriteBmp(magic, width, 2, depth, Pixels(width * 2, 0, 0, 0));

		Assert.Contains(message, Run(bmp));
		Assert.False(File.Exists(bmp + ".cvi"));
	}
}

public class Cv1Tests
{
	// 130 bytes equal to the reference frame, then 130 changed bytes of one value: every run meets
	// the 126 limit and the delta 2 skip reaches 127 (written 0x81).
	private static byte[] frame = new byte[130].Concat(Enumerable.Repeat((byte)0x55, 130)).ToArray();

	private static string Encode(Func<Cv1, int> size, Func<Cv1, byte[], int> encode)
	{
		Cv1 cv1 = new Cv1();
		cv1.prev = new byte[frame.Length];
		int predicted = size(cv1);
		byte[] outdata = new byte[2 * frame.Length];
		int written = encode(cv1, outdata);
		Assert.Equal(predicted, written);
		return Convert.ToHexString(outdata, 0, written);
	}

	[Fact]
	public void SizesMatchWhatTheEncodersWrite()
	{
		Assert.Equal("7E0004007E550455",
			Encode(c => c.encode_rle_size(frame), (c, o) => c.encode_rle(frame, o)));
		Assert.Equal("82FC7E550455",
			Encode(c => c.encode_delta1_size(frame), (c, o) => c.encode_delta1(frame, o)));
		Assert.Equal("81FD7E" + string.Concat(Enumerable.Repeat("55", 126)) + "0455555555",
			Encode(c => c.encode_delta2_size(frame), (c, o) => c.encode_delta2(frame, o)));
	}

	[Fact]
	public void LeftmostPixelPacksIntoTheHighBits()
	{
		byte[] packed = new byte[1];
		new Utils().frameconv(new byte[] { 3, 0, 1, 2 }, packed, 4, 1);
		Assert.Equal(0xC6, packed[0]);
	}
}
