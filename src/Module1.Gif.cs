using System;
using System.Runtime.InteropServices;

/// <summary>
/// The bit buffer: its data at offset 0, then the count of bits in use, the capacity in bytes and
/// one more int, after the pointer.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct ObnozoBitVector
{
	private byte* data;
	private int bitCount;
	private int byteSize;
	private int reserved;
}

/// <summary>
/// The octree colour quantizer, P being the pointer size: the colour bits (the leaf depth) at 0,
/// the leaf count at 4, the most leaves allowed at 8, the lists of reducible nodes of each level
/// (nine pointers) at 8 + P, and the root at 8 + 10P.
/// A Node: a leaf flag byte at 0, the pixel count at 4, the sums of the three channels at 8, 12
/// and 16, eight child pointers at 16 + P, the next reducible node of its level at 16 + 9P, and
/// its palette index byte at 16 + 10P.
/// </summary>
internal struct ObnozoOctreeQuantize
{
	internal struct Node
	{
	}
}

internal partial class Module1
{
	// An animated export stops at the next frame once this is set; Form1's constructor clears it.
	internal static bool abortFlag;

	internal unsafe static void AddColorToOctree(ObnozoOctreeQuantize* quantizer, ObnozoOctreeQuantize.Node** node, byte blue, byte green, byte red, int colorBits, int level, int* leafCount, ObnozoOctreeQuantize.Node** reducibleNodes)
	{
		if (*node == null)
		{
			uint size = (uint)(20 + 10 * sizeof(void*));
			*node = (ObnozoOctreeQuantize.Node*)@new(size);
			memset(*node, 0, size);
			// A node at the leaf depth is a leaf; any other joins its level's reducible list.
			if (level == colorBits)
			{
				*(byte*)(*node) = 1;
				*leafCount = *leafCount + 1;
			}
			else
			{
				*(ObnozoOctreeQuantize.Node**)((byte*)(*node) + 16 + 9 * sizeof(void*)) = reducibleNodes[level];
				reducibleNodes[level] = *node;
			}
		}
		byte* fields = (byte*)(*node);
		if (*fields != 0)
		{
			*(uint*)(fields + 4) += 1u;
			*(uint*)(fields + 8) += blue;
			*(uint*)(fields + 12) += green;
			*(uint*)(fields + 16) += red;
			return;
		}
		// The child is chosen by the bit of each channel at this level, from the top bit down.
		int shift = 7 - level;
		int child = (((blue >> shift) & 1) << 2) | (((green >> shift) & 1) << 1) | ((red >> shift) & 1);
		AddColorToOctree(quantizer, (ObnozoOctreeQuantize.Node**)(fields + 16 + (child + 1) * sizeof(void*)), blue, green, red, colorBits, level + 1, leafCount, reducibleNodes);
	}

	/// <summary>
	/// The deepest level's most recently added reducible node takes in its children's counts and
	/// sums and becomes a leaf, leaving one leaf where its children were.
	/// </summary>
	internal unsafe static void ReduceOctree(ObnozoOctreeQuantize* quantizer, int colorBits, int* leafCount, ObnozoOctreeQuantize.Node** reducibleNodes)
	{
		int level = colorBits - 1;
		while (level > 0 && reducibleNodes[level] == null)
		{
			level--;
		}
		byte* fields = (byte*)reducibleNodes[level];
		reducibleNodes[level] = *(ObnozoOctreeQuantize.Node**)(fields + 16 + 9 * sizeof(void*));
		int children = 0;
		for (int i = 0; i < 8; i++)
		{
			ObnozoOctreeQuantize.Node** child = (ObnozoOctreeQuantize.Node**)(fields + 16 + (i + 1) * sizeof(void*));
			if (*child != null)
			{
				for (int field = 1; field < 5; field++)
				{
					((uint*)fields)[field] += ((uint*)(*child))[field];
				}
				DeleteOctreeNode(quantizer, child);
				children++;
			}
		}
		*fields = 1;
		*leafCount = *leafCount - (children - 1);
	}

	internal unsafe static void DeleteOctreeNode(ObnozoOctreeQuantize* quantizer, ObnozoOctreeQuantize.Node** node)
	{
		for (int i = 0; i < 8; i++)
		{
			ObnozoOctreeQuantize.Node** child = (ObnozoOctreeQuantize.Node**)((byte*)(*node) + 16 + (i + 1) * sizeof(void*));
			if (*child != null)
			{
				DeleteOctreeNode(quantizer, child);
			}
		}
		delete(*node);
		*node = null;
	}

	/// <summary>
	/// Appends the low bitCount bits of code, lowest first, as GIF packs its codes. Bits past the
	/// capacity are dropped.
	/// </summary>
	internal unsafe static void AppendBitVectorCode(ObnozoBitVector* vector, int code, int bitCount)
	{
		byte* data = *(byte**)vector;
		int* used = (int*)((byte*)vector + sizeof(void*));
		for (int i = 0; i < bitCount && *used < used[1] * 8; i++)
		{
			if (((code >> i) & 1) != 0)
			{
				data[*used >> 3] |= (byte)(1 << (*used & 7));
			}
			*used = *used + 1;
		}
	}

	/// <summary>
	/// Cuts a top-down image of B, G, R, A pixels to at most 256 colours with the octree and maps
	/// each pixel to its nearest palette entry, spreading the error Floyd–Steinberg fashion. The
	/// palette (256 entries) is left in the file's order, R, G, B; returns the count of colours.
	/// </summary>
	internal unsafe static int QuantizeFrame(uint* pixels, int width, int height, byte* indices, uint* palette)
	{
		int count = width * height;
		int colors = 0;
		long errors;
		uint size = (uint)(8 + 11 * sizeof(void*));
		uint* work = (uint*)@new((uint)(count * 4));
		ObnozoOctreeQuantize* quantizer = (ObnozoOctreeQuantize*)@new(size);
		memcpy(work, pixels, (uint)(count * 4));
		SetOpaqueAlpha(work, count);
		memset(quantizer, 0, size);
		*(int*)quantizer = 8;
		*(int*)((byte*)quantizer + 8) = 256;
		BuildOctree(quantizer, work, width, height);
		BuildOctreePalette(quantizer, *(ObnozoOctreeQuantize.Node**)((byte*)quantizer + 8 + 10 * sizeof(void*)), (int*)palette, &colors);
		DisposeOctree(quantizer, 1u);
		for (int y = 0; y < height; y++)
		{
			for (int x = 0; x < width; x++)
			{
				uint* pixel = work + y * width + x;
				indices[y * width + x] = FindNearestPaletteIndex(*pixel, palette, (uint)colors, &errors);
				if (x + 1 < width)
				{
					ApplyDitherError(pixel + 1, (short*)&errors, 7);
				}
				if (y + 1 < height)
				{
					if (x > 0)
					{
						ApplyDitherError(pixel + width - 1, (short*)&errors, 3);
					}
					ApplyDitherError(pixel + width, (short*)&errors, 5);
					if (x + 1 < width)
					{
						ApplyDitherError(pixel + width + 1, (short*)&errors, 1);
					}
				}
			}
		}
		delete(work);
		SwapRedBlue(palette, colors);
		return colors;
	}
}
