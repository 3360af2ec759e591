using System;
using System.Runtime.InteropServices;

internal enum OBNOZO_IMG_FORMAT
{
	OBNOZO_IMG_TYPE_1BIT_MONO,
	OBNOZO_IMG_TYPE_8BIT_INDEXED,
	OBNOZO_IMG_TYPE_8BIT_ALPHA,
	OBNOZO_IMG_TYPE_16BIT_INDEXED,
	OBNOZO_IMG_TYPE_16BIT_GRAY,
	OBNOZO_IMG_TYPE_16BIT_MONO_GRAY,
	OBNOZO_IMG_TYPE_24BIT_RGB,
	OBNOZO_IMG_TYPE_24BIT_BGR,
	OBNOZO_IMG_TYPE_32BIT_BGRNA,
	OBNOZO_IMG_TYPE_32BIT_BGRA
}

internal enum OBNOZO_ROWORDER
{
	OBNOZO_ROWORDER_BOTTOM_UP,
	OBNOZO_ROWORDER_TOP_DOWN
}

// A blend factor is a weight out of 255.
internal enum OBNOZO_BLEND_FACTOR
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct ObnozoImgFunc
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct ObnozoImgDither
{
}

internal partial class Module1
{
	/// <summary>
	/// Reads pixel (x, y), y counting from the top, as the packed colour MakeArgb builds. Rows have
	/// no padding. The 8-bit index formats look the index up in palette, or give gray without one;
	/// the 8BIT_ALPHA and 16BIT_INDEXED formats carry the index in the low byte and the alpha
	/// (16BIT_INDEXED: only its top bit) in the high byte; 16BIT_MONO_GRAY carries gray and alpha,
	/// 16BIT_GRAY a 16-bit gray level. An index equal to transparentIndex has alpha 0.
	/// </summary>
	internal unsafe static int GetPixelInt(byte* imgbits, int width, int height, OBNOZO_IMG_FORMAT format, int* palette, int x, int y, OBNOZO_ROWORDER order, int transparentIndex)
	{
		int bytesPerPixel = GetBitsPerPixel(format) / 8;
		if (imgbits == null || bytesPerPixel == 0 || x < 0 || y < 0 || x >= width || y >= height)
		{
			return 0;
		}
		if (order == OBNOZO_ROWORDER.OBNOZO_ROWORDER_BOTTOM_UP)
		{
			y = height - 1 - y;
		}
		byte* pixel = imgbits + (y * width + x) * bytesPerPixel;
		int index;
		int alpha = 255;
		switch (format)
		{
		case OBNOZO_IMG_FORMAT.OBNOZO_IMG_TYPE_16BIT_GRAY:
			return MakeArgb(pixel[1], pixel[1], pixel[1], 255);
		case OBNOZO_IMG_FORMAT.OBNOZO_IMG_TYPE_16BIT_MONO_GRAY:
			return MakeArgb(pixel[0], pixel[0], pixel[0], pixel[1]);
		case OBNOZO_IMG_FORMAT.OBNOZO_IMG_TYPE_24BIT_RGB:
			return MakeArgb(pixel[0], pixel[1], pixel[2], 255);
		case OBNOZO_IMG_FORMAT.OBNOZO_IMG_TYPE_24BIT_BGR:
			return MakeArgb(pixel[2], pixel[1], pixel[0], 255);
		case OBNOZO_IMG_FORMAT.OBNOZO_IMG_TYPE_32BIT_BGRNA:
		case OBNOZO_IMG_FORMAT.OBNOZO_IMG_TYPE_32BIT_BGRA:
			return MakeArgb(pixel[2], pixel[1], pixel[0], pixel[3]);
		case OBNOZO_IMG_FORMAT.OBNOZO_IMG_TYPE_8BIT_ALPHA:
			alpha = pixel[1];
			break;
		case OBNOZO_IMG_FORMAT.OBNOZO_IMG_TYPE_16BIT_INDEXED:
			alpha = ((pixel[1] & 0x80) != 0) ? 255 : 0;
			break;
		}
		index = pixel[0];
		if (index == transparentIndex)
		{
			alpha = 0;
		}
		int color = (palette != null) ? palette[index] : MakeArgb(index, index, index, 0);
		return (color & 0xFFFFFF) | (alpha << 24);
	}

	/// <summary>
	/// Writes pixel (x, y) of a bottom-up image, y counting from the top, from a packed colour. The
	/// index formats store the nearest palette entry, or the colour's gray level without a palette.
	/// </summary>
	internal unsafe static void SetPixelInt(byte* imgbits, int width, int height, OBNOZO_IMG_FORMAT format, int* palette, int x, int y, int color)
	{
		int bytesPerPixel = GetBitsPerPixel(format) / 8;
		if (imgbits == null || bytesPerPixel == 0 || x < 0 || y < 0 || x >= width || y >= height)
		{
			return;
		}
		byte* pixel = (byte*)GetPixelPointer(null, imgbits, width, height, format, x, y);
		byte red = (byte)color;
		byte green = (byte)(color >> 8);
		byte blue = (byte)(color >> 16);
		byte alpha = (byte)(color >> 24);
		int gray = (red + green + blue) / 3;
		switch (format)
		{
		case OBNOZO_IMG_FORMAT.OBNOZO_IMG_TYPE_16BIT_GRAY:
			pixel[0] = (byte)gray;
			pixel[1] = (byte)gray;
			return;
		case OBNOZO_IMG_FORMAT.OBNOZO_IMG_TYPE_16BIT_MONO_GRAY:
			pixel[0] = (byte)gray;
			pixel[1] = alpha;
			return;
		case OBNOZO_IMG_FORMAT.OBNOZO_IMG_TYPE_24BIT_RGB:
			pixel[0] = red;
			pixel[1] = green;
			pixel[2] = blue;
			return;
		case OBNOZO_IMG_FORMAT.OBNOZO_IMG_TYPE_24BIT_BGR:
		case OBNOZO_IMG_FORMAT.OBNOZO_IMG_TYPE_32BIT_BGRNA:
		case OBNOZO_IMG_FORMAT.OBNOZO_IMG_TYPE_32BIT_BGRA:
			pixel[0] = blue;
			pixel[1] = green;
			pixel[2] = red;
			if (bytesPerPixel == 4)
			{
				pixel[3] = alpha;
			}
			return;
		}
		int index = gray;
		if (palette != null)
		{
			int redError, greenError, blueError, alphaError;
			FindNearestColorIndex(color, palette, true, &index, &redError, &greenError, &blueError, &alphaError, 256, null);
		}
		pixel[0] = (byte)index;
		if (bytesPerPixel == 2)
		{
			pixel[1] = (format == OBNOZO_IMG_FORMAT.OBNOZO_IMG_TYPE_8BIT_ALPHA) ? alpha : (byte)(alpha & 0x80);
		}
	}

	/// <summary>
	/// Each channel, alpha included, is src * srcFactor + dest * destFactor, the factors being
	/// weights out of 255, capped at 255.
	/// </summary>
	internal unsafe static int BlendColors(ObnozoImgFunc* imgFunc, int srcColor, int destColor, OBNOZO_BLEND_FACTOR srcFactor, OBNOZO_BLEND_FACTOR destFactor)
	{
		int result = 0;
		for (int shift = 0; shift < 32; shift += 8)
		{
			int value = (((srcColor >> shift) & 255) * (int)srcFactor + ((destColor >> shift) & 255) * (int)destFactor) / 255;
			result |= ((value > 255) ? 255 : value) << shift;
		}
		return result;
	}
}
