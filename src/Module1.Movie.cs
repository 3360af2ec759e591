using System;
using System.Runtime.InteropServices;

/// <summary>
/// A wide string: the buffer at offset 0 and a second owned buffer after it.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct EOStringU
{
	private char* text;
	private void* buffer;
}

/// <summary>
/// Layout, P being the pointer size: the graph builder at 0, the source filter at P, the sample
/// grabber's filter at 2P and its ISampleGrabber at 3P, IMediaSeeking at 4P, IMediaControl at 5P,
/// then the frame's width and height (ints at 6P and 6P + 4) and the length in 100 ns units (a
/// long at 6P + 8).
/// </summary>
internal struct DSVideoObject
{
}

/// <summary>
/// Layout: the DSVideoObject pointer at offset 0.
/// </summary>
internal struct MediaReader
{
}

internal struct WMMediaReader
{
}

internal partial class Module1
{
	/// <summary>
	/// Opens the movie into the reader; false when it is no movie that can be read. The reader is
	/// released with CloseMediaReader either way.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool OpenMediaReader(MediaReader* reader, sbyte* fileName)
	{
		EOStringU name;
		DSVideoObject* videoObject = (DSVideoObject*)@new((uint)(6 * sizeof(void*) + 16));
		*(DSVideoObject**)reader = videoObject;
		InitFromAnsi(&name, fileName);
		bool opened = OpenVideoObject(videoObject, *(char**)&name);
		ClearString(&name);
		return opened;
	}

	internal unsafe static void GetMediaInfo(MediaReader* reader, int* width, int* height, int* durationMS)
	{
		byte* info = (byte*)(*(DSVideoObject**)reader) + 6 * sizeof(void*);
		*width = *(int*)info;
		*height = *(int*)(info + 4);
		*durationMS = (int)(*(long*)(info + 8) / 10000);
	}

	/// <summary>
	/// Reads the frame shown at ms into bits32, width * height pixels from the top row down, each
	/// B, G, R, 255 in memory.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool ReadMediaFrame(MediaReader* reader, int ms, uint* bits32)
	{
		int* info = (int*)((byte*)(*(DSVideoObject**)reader) + 6 * sizeof(void*));
		int size;
		byte* bits24 = null;
		byte* padded = GetVideoFrame(*(DSVideoObject**)reader, (long)ms * 10000, &size);
		if (padded == null)
		{
			return false;
		}
		bool copied = size >= ((info[0] * 3 + 3) & ~3) * info[1] && RemoveRowPadding(null, padded, info[0], info[1], 24, &bits24, null);
		delete(padded);
		if (!copied)
		{
			return false;
		}
		Convert24To32BitRow(reader, bits24, info[0], info[1], bits32);
		delete(bits24);
		return FlipVertical((byte*)bits32, info[0], info[1], 32);
	}

	internal unsafe static void CloseMediaReader(MediaReader* reader)
	{
		DSVideoObject* videoObject = *(DSVideoObject**)reader;
		if (videoObject != null)
		{
			ReleaseVideoObject(videoObject);
			delete(videoObject);
			*(DSVideoObject**)reader = null;
		}
	}

	/// <summary>
	/// Builds the graph: the file's source filter, its output pin joined to the input pin of a
	/// sample grabber that takes 24-bit RGB and keeps each sample.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool OpenVideoObject(DSVideoObject* videoObject, char* fileName)
	{
		byte* fields = (byte*)videoObject;
		Guid classId = CLSID_FilterGraph;
		Guid interfaceId = IID_IGraphBuilder;
		Guid formatType = FORMAT_VideoInfo;
		_AMMediaType mediaType = default(_AMMediaType);
		memset(videoObject, 0, (uint)(6 * sizeof(void*) + 16));
		if (CoCreateInstance((_GUID*)&classId, null, 1u, (_GUID*)&interfaceId, (void**)fields) < 0)
		{
			return false;
		}
		IGraphBuilder* graph = *(IGraphBuilder**)fields;
		IBaseFilter** source = (IBaseFilter**)(fields + sizeof(void*));
		IBaseFilter** grabberFilter = (IBaseFilter**)(fields + 2 * sizeof(void*));
		classId = CLSID_SampleGrabber;
		interfaceId = IID_IBaseFilter;
		if (graph->AddSourceFilter(fileName, null, source) < 0 || CoCreateInstance((_GUID*)&classId, null, 1u, (_GUID*)&interfaceId, (void**)grabberFilter) < 0 || graph->AddFilter(*grabberFilter, null) < 0)
		{
			return false;
		}
		interfaceId = IID_ISampleGrabber;
		if (((IUnknown*)*grabberFilter)->QueryInterface((_GUID*)&interfaceId, (void**)(fields + 3 * sizeof(void*))) < 0)
		{
			return false;
		}
		ISampleGrabber* grabber = *(ISampleGrabber**)(fields + 3 * sizeof(void*));
		mediaType.majortype = MEDIATYPE_Video;
		mediaType.subtype = MEDIASUBTYPE_RGB24;
		grabber->SetMediaType(&mediaType);
		IPin* output = GetOutputPin(videoObject, *source, 0);
		IPin* input = GetInputPin(videoObject, *grabberFilter, 0);
		int result = (output != null && input != null) ? graph->Connect(output, input) : -1;
		if (output != null)
		{
			((IUnknown*)output)->Release();
		}
		if (input != null)
		{
			((IUnknown*)input)->Release();
		}
		if (result < 0 || grabber->GetConnectedMediaType(&mediaType) < 0)
		{
			return false;
		}
		if (IsEqualGUID((_GUID*)&mediaType.formattype, (_GUID*)&formatType) != 0)
		{
			// VIDEOINFOHEADER's BITMAPINFOHEADER starts at 48: biWidth at 52, biHeight at 56.
			*(int*)(fields + 6 * sizeof(void*)) = *(int*)(mediaType.pbFormat + 52);
			*(int*)(fields + 6 * sizeof(void*) + 4) = *(int*)(mediaType.pbFormat + 56);
		}
		FreeMediaType(&mediaType);
		grabber->SetBufferSamples(1);
		interfaceId = IID_IMediaSeeking;
		Guid controlId = IID_IMediaControl;
		if (((IUnknown*)graph)->QueryInterface((_GUID*)&interfaceId, (void**)(fields + 4 * sizeof(void*))) < 0 || ((IUnknown*)graph)->QueryInterface((_GUID*)&controlId, (void**)(fields + 5 * sizeof(void*))) < 0)
		{
			return false;
		}
		(*(IMediaSeeking**)(fields + 4 * sizeof(void*)))->GetDuration((long*)(fields + 6 * sizeof(void*) + 8));
		return *(int*)(fields + 6 * sizeof(void*)) > 0 && *(int*)(fields + 6 * sizeof(void*) + 4) > 0;
	}

	/// <summary>
	/// Seeks to time (100 ns units) and returns the grabbed sample, which the caller deletes, or
	/// null.
	/// </summary>
	internal unsafe static byte* GetVideoFrame(DSVideoObject* videoObject, long time, int* size)
	{
		byte* fields = (byte*)videoObject;
		ISampleGrabber* grabber = *(ISampleGrabber**)(fields + 3 * sizeof(void*));
		*size = 0;
		if (!IsVideoObjectValid(videoObject))
		{
			return null;
		}
		// 1 is AM_SEEKING_AbsolutePositioning, 0 AM_SEEKING_NoPositioning.
		(*(IMediaSeeking**)(fields + 4 * sizeof(void*)))->SetPositions(&time, 1u, null, 0u);
		if ((*(IMediaControl**)(fields + 5 * sizeof(void*)))->Pause() < 0 || grabber->GetCurrentBuffer(size, null) < 0)
		{
			return null;
		}
		byte* buffer = (byte*)@new((uint)(*size));
		if (grabber->GetCurrentBuffer(size, (int*)buffer) < 0)
		{
			delete(buffer);
			return null;
		}
		return buffer;
	}

	internal unsafe static void ReleaseVideoObject(DSVideoObject* videoObject)
	{
		for (int i = 0; i < 6; i++)
		{
			IUnknown** slot = (IUnknown**)((byte*)videoObject + i * sizeof(void*));
			if (*slot != null)
			{
				(*slot)->Release();
				*slot = null;
			}
		}
	}

	/// <summary>
	/// The filter's pinNumber-th pin (from 0) of that direction, which the caller releases, or null.
	/// </summary>
	internal unsafe static IPin* GetPin(DSVideoObject* videoObject, IBaseFilter* filter, _PinDirection direction, int pinNumber)
	{
		IEnumPins* pins;
		IPin* pin;
		IPin* result = null;
		_PinDirection pinDirection;
		if (filter->EnumPins(&pins) < 0)
		{
			return null;
		}
		while (result == null && pins->Next(1u, &pin, null) == 0)
		{
			if (pin->QueryDirection(&pinDirection) >= 0 && pinDirection == direction && pinNumber-- == 0)
			{
				result = pin;
			}
			else
			{
				((IUnknown*)pin)->Release();
			}
		}
		((IUnknown*)pins)->Release();
		return result;
	}
}
