/*
 * Calls Module1 string and image helpers directly through pointers, checking empty-string copies,
 * self-assignment, and rectangles lying outside an image.
 */
using Xunit;

public unsafe class RuntimeTests
{
	static string Text(EOStringU* text)
	{
		// The first field of EOStringU is read as a char pointer, and null means no text buffer.
		return *(char**)text == null ? null : new string(*(char**)text);
	}

	[Fact]
	public void StringsCopyFromAnEmptyStringAndAssignToThemselves()
	{
		EOStringU empty, copy, abc;
		sbyte* ansi = stackalloc sbyte[] { (sbyte)'a', (sbyte)'b', (sbyte)'c', 0 };
		Module1.InitEmptyString(&empty);
		Module1.InitFromString(&copy, &empty);
		Assert.Null(Text(&copy));
		Module1.InitFromAnsi(&abc, ansi);
		// Assigning a string to itself must keep its contents.
		Module1.AssignString(&abc, &abc);
		Assert.Equal("abc", Text(&abc));
		Module1.AssignString(&abc, &empty);
		Assert.Equal(0, Module1.GetWideLength(&abc));
	}

	[Fact]
	public void RectanglesWhollyBesideTheImageCopyNothing()
	{
		uint* image = stackalloc uint[16];
		uint* dest = stackalloc uint[16];
		int* left = stackalloc int[] { -20, 0, -10, 4 };
		int* right = stackalloc int[] { 6, 0, 8, 4 };
		byte* cropped;
		for (int i = 0; i < 16; i++)
		{
			image[i] = 0xFF0000FFu;
			dest[i] = 0;
		}
		// Both rectangles lie outside the 4x4 32-bit image, so the copy leaves dest all zero and
		// CropImage returns false with cropped null.
		Module1.CopyRect((byte*)image, 4, 4, OBNOZO_ROWORDER.OBNOZO_ROWORDER_TOP_DOWN, left, (byte*)dest, 4, 4, 0, 0, OBNOZO_ROWORDER.OBNOZO_ROWORDER_TOP_DOWN, 32);
		for (int i = 0; i < 16; i++)
			Assert.Equal(0u, dest[i]);
		Assert.False(Module1.CropImage((byte*)image, 4, 4, 32, null, right, &cropped));
		Assert.True(cropped == null);
	}
}
