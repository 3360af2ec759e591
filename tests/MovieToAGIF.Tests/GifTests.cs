/*
 * Exports still and animated GIFs from a form holding a test movie and reads them back with
 * System.Drawing. The tests check size, frame count and colours, the GIF89a header, the looping
 * block and the per-frame block. They also check how closely a frame of many colours survives,
 * that the GIF encoder called directly round-trips every index exactly, and the message given when
 * a file cannot be created.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using MovieToAGIF;
using Xunit;

public class GifTests
{
	static string Output(string name)
	{
		return Path.Combine(Movies.Folder, name);
	}

	/// <summary>
	/// Each channel may differ by up to 39, which allows for video compression and palette loss.
	/// </summary>
	static void AssertColor(Color expected, Color actual)
	{
		Assert.True(Math.Abs(expected.R - actual.R) < 40 && Math.Abs(expected.G - actual.G) < 40 && Math.Abs(expected.B - actual.B) < 40, expected + " != " + actual);
	}

	[Fact]
	public void TheStillGifIsTheFrameShown()
	{
		using (Form1 form = Movies.Open(Movies.RedThenBlue))
		{
			Assert.Null(form.ExportFrameGIF(Output("red.gif")));
			Movies.Seek(form, 2500);
			Assert.Null(form.ExportFrameGIF(Output("blue.gif")));
		}
		using (Bitmap red = new Bitmap(Output("red.gif")), blue = new Bitmap(Output("blue.gif")))
		{
			Assert.Equal(new Size(160, 120), red.Size);
			// A still export holds exactly one frame.
			Assert.Equal(1, red.GetFrameCount(new FrameDimension(red.FrameDimensionsList[0])));
			AssertColor(Color.Red, red.GetPixel(80, 60));
			// At 2500 ms the movie is in its blue half, so even the bottom-left corner is blue.
			AssertColor(Color.Blue, blue.GetPixel(0, 119));
		}
	}

	[Fact]
	public void TheAnimatedGifHoldsAFrameEvery100MsOfTheRangeShownFor10HundredthsAndLooping()
	{
		using (Form1 form = Movies.Open(Movies.RedThenBlue))
		{
			Movies.Seek(form, 2000);
			// The range now runs from 0 to 2000 ms, so frames taken every 100 ms give 21 frames:
			// 0, 100, …, 2000.
			Movies.Get<Button>(form, "EndPtBtn").PerformClick();
			Assert.Null(form.ExportAnimGIF(Output("anim.gif")));
		}
		using (Bitmap anim = new Bitmap(Output("anim.gif")))
		{
			Assert.Equal(21, anim.GetFrameCount(FrameDimension.Time));
			Assert.Equal(new Size(160, 120), anim.Size);
			for (int i = 0; i < 21; i++)
			{
				anim.SelectActiveFrame(FrameDimension.Time, i);
				// Frame 15 falls at 1500 ms, where red turns to blue, so its colour is not
				// checked; frames 0–14 must be red and 16–20 blue.
				if (i != 15)
					AssertColor(i < 15 ? Color.Red : Color.Blue, anim.GetPixel(80, 60));
			}
		}
		// Code page 28591 maps each byte to one char, so the file's raw bytes can be searched as a
		// string.
		string file = Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(Output("anim.gif")));
		Assert.StartsWith("GIF89a", file);
		// The NETSCAPE2.0 application block with a loop count of zero makes the animation repeat
		// forever.
		Assert.Contains("NETSCAPE2.0\x03\x01\x00\x00\x00", file);
		// Splitting on the per-frame graphic control block gives one more piece than there are
		// matches, so 22 pieces mean all 21 frames carry it with the same delay.
		Assert.Equal(21, file.Split(new[] { "\x21\xF9\x04\x04\x0A\x00\x00\x00" }, StringSplitOptions.None).Length - 1);
	}

	[Fact]
	public void ADetailedFrameOfMoreThan256ColoursReadsBackClose()
	{
		using (Form1 form = Movies.Open(Movies.Make("detailed.mp4", "testsrc=size=320x240:rate=25:duration=1")))
		{
			Image shown = Movies.Get<PictureBox>(form, "pictureBox1").Image;
			Color[,] frame = new Color[320, 240];
			HashSet<Color> colours = new HashSet<Color>();
			using (Bitmap bmp = new Bitmap(shown))
				for (int y = 0; y < 240; y++)
					for (int x = 0; x < 320; x++)
						colours.Add(frame[x, y] = bmp.GetPixel(x, y));
			// With more than 256 colours the frame cannot fit a GIF palette, so the export must
			// reduce it.
			Assert.True(colours.Count > 256);

			Assert.Null(form.ExportFrameGIF(Output("detailed.gif")));
			using (Bitmap gif = new Bitmap(Output("detailed.gif")))
			{
				Assert.Equal(new Size(320, 240), gif.Size);
				Assert.True(gif.Palette.Entries.Length <= 256);
				// After palette reduction the mean channel difference must stay under 6.
				Assert.True(Movies.Difference(gif, frame) < 6);
			}
		}
	}

	[Fact]
	public unsafe void CodesPastAFullLzwTableDecodeExactly()
	{
		const int w = 320, h = 240;
		byte* bits = (byte*)Marshal.AllocHGlobal(w * h);
		uint* palette = (uint*)Marshal.AllocHGlobal(256 * 4);
		IntPtr name = Marshal.StringToHGlobalAnsi(Output("lzw.gif"));
		uint seed = 12345;
		for (int i = 0; i < 256; i++)
			palette[i] = (uint)(i | (255 - i) << 8 | 128 << 16);
		// random rows fill the table many times over; repeated rows make long strings
		for (int i = 0; i < w * h; i++)
		{
			seed = seed * 1103515245 + 12345;
			// Every third row copies the row above, and the other rows take bits 16–23 of the
			// running seed.
			bits[i] = (i / w % 3 == 2) ? bits[i - w] : (byte)(seed >> 16);
		}

		ObnozoGIFFile gif = new ObnozoGIFFile();
		Assert.True(gif.OpenFile((sbyte*)name, w, h, false));
		// Each palette entry holds its index in the low byte, and the read-back below compares the
		// red channel with the index, so any LZW code decoded wrongly changes a pixel.
		Assert.True(gif.WriteImage(bits, palette, w, h, 8, null));
		gif.CloseFile();

		using (Bitmap read = new Bitmap(Output("lzw.gif")))
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++)
					Assert.Equal(bits[y * w + x], read.GetPixel(x, y).R);
	}

	[Fact]
	public void AFileThatCannotBeCreatedGivesItsMessageAndTheProgramGoesOn()
	{
		string missing = Path.Combine(Movies.Folder, "no such folder", "x.gif");
		using (Form1 form = Movies.Open(Movies.RedThenBlue))
		{
			// ExportFrameGIF returns null on success and the message text on failure.
			Assert.Equal("Could not create the file " + missing, form.ExportFrameGIF(missing));
			string said = Movies.Answer(missing, Movies.Click(form, "ExportAnimMI"));
			Assert.Equal("Could not create the file " + missing, said);
			// A later export to a valid path still succeeds after the failure.
			Assert.Null(form.ExportFrameGIF(Output("after.gif")));
		}
	}
}
