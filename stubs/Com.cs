// Stand-in for COM (ole32) and for the DirectShow filter graph and sample grabber (quartz, qedit),
// which do not exist here: only the members that DSVideoObject calls. The source filter hands on to
// ffprobe for the movie's size and length and to ffmpeg for the frame at the seek position, which the
// sample grabber receives as DirectShow delivers RGB24: bottom-up rows of B, G, R, padded to 4 bytes.
// An interface pointer is a block of native memory holding a GCHandle to the object behind it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

internal partial class Module1
{
	internal static readonly Guid CLSID_FilterGraph = new Guid("e436ebb3-524f-11ce-9f53-0020af0ba770");
	internal static readonly Guid CLSID_SampleGrabber = new Guid("c1f400a0-3f08-11d3-9f0b-006008039e37");
	internal static readonly Guid IID_IGraphBuilder = new Guid("56a868a9-0ad4-11ce-b03a-0020af0ba770");
	internal static readonly Guid IID_IBaseFilter = new Guid("56a86895-0ad4-11ce-b03a-0020af0ba770");
	internal static readonly Guid IID_ISampleGrabber = new Guid("6b652fff-11fe-4fce-92ad-0266b5d7c78f");
	internal static readonly Guid IID_IMediaSeeking = new Guid("36b73880-c2c8-11cf-8b46-00805f6cef60");
	internal static readonly Guid IID_IMediaControl = new Guid("56a868b1-0ad4-11ce-b03a-0020af0ba770");
	internal static readonly Guid MEDIATYPE_Video = new Guid("73646976-0000-0010-8000-00aa00389b71");
	internal static readonly Guid MEDIASUBTYPE_RGB24 = new Guid("e436eb7d-524f-11ce-9f53-0020af0ba770");
	internal static readonly Guid FORMAT_VideoInfo = new Guid("05589f80-c356-11ce-bf01-00aa0055595a");

	/// <summary>
	/// CoInitialize and CoUninitialize do nothing in this stub, and CoInitialize returns 0 on every
	/// call, unlike ole32, which sets up COM on the thread and returns S_FALSE when it already was.
	/// </summary>
	public unsafe static int CoInitialize(void* reserved)
	{
		return 0;
	}

	public static void CoUninitialize()
	{
	}

	/// <summary>
	/// The outer object and the context are ignored and only the filter graph and sample grabber
	/// classes are known; ole32 honours both and can create any registered class.
	/// </summary>
	public unsafe static int CoCreateInstance(_GUID* classId, IUnknown* outer, uint context, _GUID* interfaceId, void** result)
	{
		*result = null;
		if (*(Guid*)classId == CLSID_FilterGraph)
		{
			return new FilterGraph().QueryInterface(interfaceId, result);
		}
		if (*(Guid*)classId == CLSID_SampleGrabber)
		{
			return new SampleGrabber().QueryInterface(interfaceId, result);
		}
		return unchecked((int)0x80040154);
	}

	public unsafe static void FreeMediaType(_AMMediaType* mediaType)
	{
		if (mediaType->pbFormat != null)
		{
			Marshal.FreeCoTaskMem((IntPtr)mediaType->pbFormat);
			mediaType->pbFormat = null;
			mediaType->cbFormat = 0;
		}
	}
}

internal enum _PinDirection
{
	PINDIR_INPUT,
	PINDIR_OUTPUT
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct _AMMediaType
{
	internal Guid majortype;
	internal Guid subtype;
	internal int bFixedSizeSamples;
	internal int bTemporalCompression;
	internal uint lSampleSize;
	internal Guid formattype;
	internal IUnknown* pUnk;
	internal uint cbFormat;
	internal byte* pbFormat;
}

internal abstract class ComObject
{
	private readonly Guid[] interfaces;

	protected ComObject(params Guid[] interfaces)
	{
		this.interfaces = interfaces;
	}

	internal unsafe int QueryInterface(_GUID* interfaceId, void** result)
	{
		if (Array.IndexOf(interfaces, *(Guid*)interfaceId) < 0)
		{
			*result = null;
			return unchecked((int)0x80004002);
		}
		*result = Wrap(this);
		return 0;
	}

	internal unsafe static void* Wrap(object target)
	{
		IntPtr* pointer = (IntPtr*)Marshal.AllocHGlobal(IntPtr.Size);
		*pointer = GCHandle.ToIntPtr(GCHandle.Alloc(target));
		return pointer;
	}

	internal static T Of<T>(IntPtr handle)
	{
		return (T)GCHandle.FromIntPtr(handle).Target;
	}
}

internal unsafe struct IUnknown
{
	private IntPtr handle;

	internal int QueryInterface(_GUID* interfaceId, void** result)
	{
		return ComObject.Of<ComObject>(handle).QueryInterface(interfaceId, result);
	}

	/// <summary>
	/// Frees the object on the first call and returns 0, keeping no reference count, unlike COM,
	/// where Release frees only when the count reaches zero and returns the remaining count; each
	/// pointer from QueryInterface or Wrap is its own block.
	/// </summary>
	internal uint Release()
	{
		GCHandle.FromIntPtr(handle).Free();
		fixed (IUnknown* self = &this)
		{
			Marshal.FreeHGlobal((IntPtr)self);
		}
		return 0;
	}
}

internal unsafe struct IGraphBuilder
{
	private IntPtr handle;

	internal int AddSourceFilter(char* fileName, char* filterName, IBaseFilter** filter)
	{
		return ComObject.Of<FilterGraph>(handle).AddSourceFilter(new string(fileName), filter);
	}

	internal int AddFilter(IBaseFilter* filter, char* name)
	{
		ComObject.Of<FilterGraph>(handle).Filters.Add(ComObject.Of<Filter>(*(IntPtr*)filter));
		return 0;
	}

	/// <summary>
	/// Only a source filter's output pin joined to a sample grabber's input pin connects, and the
	/// grabber's media type goes unchecked, unlike DirectShow, which negotiates a type and can
	/// insert decoding filters between the pins.
	/// </summary>
	internal int Connect(IPin* output, IPin* input)
	{
		Pin from = ComObject.Of<Pin>(*(IntPtr*)output), to = ComObject.Of<Pin>(*(IntPtr*)input);
		SampleGrabber grabber = to.Owner as SampleGrabber;
		if (from.Direction != _PinDirection.PINDIR_OUTPUT || to.Direction != _PinDirection.PINDIR_INPUT || grabber == null || !(from.Owner is SourceFilter))
		{
			return unchecked((int)0x80040217);
		}
		grabber.Source = (SourceFilter)from.Owner;
		return 0;
	}
}

internal unsafe struct IMediaSeeking
{
	private IntPtr handle;

	internal int GetDuration(long* duration)
	{
		*duration = ComObject.Of<FilterGraph>(handle).Source.Duration;
		return 0;
	}

	/// <summary>
	/// The stop position and both sets of flags are ignored; only the current position is stored.
	/// </summary>
	internal int SetPositions(long* current, uint currentFlags, long* stop, uint stopFlags)
	{
		ComObject.Of<FilterGraph>(handle).Position = *current;
		return 0;
	}
}

internal unsafe struct IMediaControl
{
	private IntPtr handle;

	// Pausing delivers the sample at the current position to each sample grabber that buffers.
	internal int Pause()
	{
		FilterGraph graph = ComObject.Of<FilterGraph>(handle);
		foreach (Filter filter in graph.Filters)
		{
			SampleGrabber grabber = filter as SampleGrabber;
			if (grabber != null && grabber.Source != null && grabber.BufferSamples)
			{
				grabber.Buffer = grabber.Source.ReadFrame(graph.Position);
				if (grabber.Buffer == null)
				{
					return unchecked((int)0x80004005);
				}
			}
		}
		return 0;
	}
}

internal unsafe struct IBaseFilter
{
	private IntPtr handle;

	internal int EnumPins(IEnumPins** pins)
	{
		*pins = (IEnumPins*)ComObject.Wrap(new PinEnumerator(ComObject.Of<Filter>(handle).Pins));
		return 0;
	}
}

internal unsafe struct IEnumPins
{
	private IntPtr handle;

	internal int Next(uint count, IPin** pins, uint* fetched)
	{
		PinEnumerator enumerator = ComObject.Of<PinEnumerator>(handle);
		uint n = 0;
		for (; n < count && enumerator.Index < enumerator.Pins.Length; n++)
		{
			pins[n] = (IPin*)ComObject.Wrap(enumerator.Pins[enumerator.Index++]);
		}
		if (fetched != null)
		{
			*fetched = n;
		}
		return (n == count) ? 0 : 1;
	}
}

internal unsafe struct IPin
{
	private IntPtr handle;

	internal int QueryDirection(_PinDirection* direction)
	{
		*direction = ComObject.Of<Pin>(handle).Direction;
		return 0;
	}
}

internal unsafe struct ISampleGrabber
{
	private IntPtr handle;

	/// <summary>
	/// Only the subtype is kept; DirectShow's sample grabber uses the whole type to accept or
	/// refuse a connection.
	/// </summary>
	internal int SetMediaType(_AMMediaType* mediaType)
	{
		ComObject.Of<SampleGrabber>(handle).Subtype = mediaType->subtype;
		return 0;
	}

	internal int SetBufferSamples(int bufferThem)
	{
		ComObject.Of<SampleGrabber>(handle).BufferSamples = bufferThem != 0;
		return 0;
	}

	// A VIDEOINFOHEADER: rcSource, rcTarget, bit rates and frame time (48 bytes), then the BITMAPINFOHEADER.
	internal int GetConnectedMediaType(_AMMediaType* mediaType)
	{
		SourceFilter source = ComObject.Of<SampleGrabber>(handle).Source;
		if (source == null)
		{
			return unchecked((int)0x80040209);
		}
		*mediaType = default(_AMMediaType);
		mediaType->majortype = Module1.MEDIATYPE_Video;
		mediaType->subtype = Module1.MEDIASUBTYPE_RGB24;
		mediaType->formattype = Module1.FORMAT_VideoInfo;
		mediaType->bFixedSizeSamples = 1;
		mediaType->lSampleSize = (uint)(source.Stride * source.Height);
		mediaType->cbFormat = 88;
		mediaType->pbFormat = (byte*)Marshal.AllocCoTaskMem(88);
		byte[] format = new byte[88];
		int[] header = { 40, source.Width, source.Height, 1 | (24 << 16), 0, (int)mediaType->lSampleSize };
		Buffer.BlockCopy(header, 0, format, 48, header.Length * 4);
		Marshal.Copy(format, 0, (IntPtr)mediaType->pbFormat, 88);
		return 0;
	}

	internal int GetCurrentBuffer(int* size, int* buffer)
	{
		byte[] sample = ComObject.Of<SampleGrabber>(handle).Buffer;
		if (sample == null)
		{
			return unchecked((int)0x80040227);
		}
		if (buffer != null)
		{
			if (*size < sample.Length)
			{
				return unchecked((int)0x8007000E);
			}
			Marshal.Copy(sample, 0, (IntPtr)buffer, sample.Length);
		}
		*size = sample.Length;
		return 0;
	}
}

internal class FilterGraph : ComObject
{
	internal readonly List<Filter> Filters = new List<Filter>();
	internal long Position;

	internal FilterGraph()
		: base(Module1.IID_IGraphBuilder, Module1.IID_IMediaSeeking, Module1.IID_IMediaControl)
	{
	}

	internal SourceFilter Source
	{
		get { return (SourceFilter)Filters.Find(filter => filter is SourceFilter); }
	}

	internal unsafe int AddSourceFilter(string fileName, IBaseFilter** filter)
	{
		*filter = null;
		SourceFilter source = SourceFilter.Open(fileName);
		if (source == null)
		{
			return unchecked((int)0x80040240);
		}
		Filters.Add(source);
		*filter = (IBaseFilter*)Wrap(source);
		return 0;
	}
}

internal class Filter : ComObject
{
	internal Pin[] Pins;

	protected Filter(params Guid[] interfaces)
		: base(interfaces)
	{
	}
}

internal class Pin : ComObject
{
	internal readonly Filter Owner;
	internal readonly _PinDirection Direction;

	internal Pin(Filter owner, _PinDirection direction)
	{
		Owner = owner;
		Direction = direction;
	}
}

internal class PinEnumerator : ComObject
{
	internal readonly Pin[] Pins;
	internal int Index;

	internal PinEnumerator(Pin[] pins)
	{
		Pins = pins;
	}
}

internal class SampleGrabber : Filter
{
	internal Guid Subtype;
	internal bool BufferSamples;
	internal SourceFilter Source;
	internal byte[] Buffer;

	internal SampleGrabber()
		: base(Module1.IID_IBaseFilter, Module1.IID_ISampleGrabber)
	{
		Pins = new Pin[] { new Pin(this, _PinDirection.PINDIR_INPUT), new Pin(this, _PinDirection.PINDIR_OUTPUT) };
	}
}

internal class SourceFilter : Filter
{
	internal string FileName;
	internal int Width, Height, Stride;
	internal long Duration;

	private SourceFilter()
		: base(Module1.IID_IBaseFilter)
	{
		Pins = new Pin[] { new Pin(this, _PinDirection.PINDIR_OUTPUT) };
	}

	// Null when ffprobe finds no video stream of a known size and length in the file.
	internal static SourceFilter Open(string fileName)
	{
		byte[] output = Run("ffprobe", "-v error -select_streams v:0 -show_entries stream=width,height:format=duration -of default=noprint_wrappers=1 \"" + fileName + "\"");
		Dictionary<string, string> values = new Dictionary<string, string>();
		foreach (string line in System.Text.Encoding.ASCII.GetString(output ?? new byte[0]).Split('\n'))
		{
			string[] pair = line.Trim().Split('=');
			if (pair.Length == 2)
			{
				values[pair[0]] = pair[1];
			}
		}
		SourceFilter source = new SourceFilter();
		double seconds;
		if (!values.ContainsKey("width") || !int.TryParse(values["width"], out source.Width) || !int.TryParse(values["height"], out source.Height)
			|| !double.TryParse(values["duration"], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
		{
			return null;
		}
		source.FileName = fileName;
		source.Stride = (source.Width * 3 + 3) & ~3;
		source.Duration = (long)(seconds * 10000000);
		return source;
	}

	// The frame shown at position (100 ns units); at or past the end, the last frame.
	internal byte[] ReadFrame(long position)
	{
		byte[] frame = null;
		for (int attempt = 0; attempt < 2 && (frame == null || frame.Length == 0); attempt++)
		{
			double seconds = Math.Max(0, Math.Min(position, Duration - 1000000 * attempt) / 10000000.0);
			frame = Run("ffmpeg", "-v error -ss " + seconds.ToString("0.###", CultureInfo.InvariantCulture) + " -i \"" + FileName
				+ "\" -frames:v 1 -vf vflip -f rawvideo -pix_fmt bgr24 -");
		}
		if (frame == null || frame.Length < Width * 3 * Height)
		{
			return null;
		}
		byte[] sample = new byte[Stride * Height];
		for (int row = 0; row < Height; row++)
		{
			System.Buffer.BlockCopy(frame, row * Width * 3, sample, row * Stride, Width * 3);
		}
		return sample;
	}

	private static byte[] Run(string program, string arguments)
	{
		ProcessStartInfo start = new ProcessStartInfo(program, arguments);
		start.UseShellExecute = false;
		start.RedirectStandardOutput = true;
		start.RedirectStandardError = true;
		using (Process process = Process.Start(start))
		{
			MemoryStream output = new MemoryStream();
			process.StandardError.ReadToEndAsync();
			process.StandardOutput.BaseStream.CopyTo(output);
			process.WaitForExit();
			return (process.ExitCode == 0) ? output.ToArray() : null;
		}
	}
}

internal struct IWMSyncReader
{
}
