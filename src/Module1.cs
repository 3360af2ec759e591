/*
 * Gathers the static helpers of one program: startup and shutdown bookkeeping for a module that
 * mixes native and managed code, imports from the C runtime and system libraries, and routines
 * that work on raw native memory. The startup part counts loaded app domains in domainCount, keeps
 * a message string behind a GCHandle so a failure can be reported with the step that was running,
 * and runs the app-domain exit callbacks on unload, guarded so they run only once until
 * ResetExitSignal. The rest covers wide strings stored as an EOStringU, a bit vector, pixel
 * buffers, colour conversions, an octree colour quantizer and a doubly linked list, each reached
 * through fixed byte offsets. Most image routines treat rows as stored bottom-up with no padding,
 * and MakeArgb and MakeArgbBytes put red in bits 0 to 7 and alpha in bits 24 to 31, while HslToRgb
 * and PackArgb use the other byte order. Main starts the Windows Forms user interface.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using CrtImplementationDetails;

internal partial class Module1
{
	/// <summary>
	/// Switched from 0 to 1 with Interlocked.Exchange in OnAppDomainUnload, so only the first
	/// unload notification runs the exit callbacks; ResetExitSignal sets it back to 0 to allow
	/// another pass.
	/// </summary>
	[FixedAddressValueType]
	internal static int exitSignal;

	/// <summary>
	/// Returned to NotStarted by ResetLockState.
	/// </summary>
	[FixedAddressValueType]
	internal static Progress.State lockState;

	/// <summary>
	/// Cleared by ClearInitialized.
	/// </summary>
	[FixedAddressValueType]
	internal static bool isInitialized;

	/// <summary>
	/// Returned to NotStarted by ResetInitState.
	/// </summary>
	[FixedAddressValueType]
	internal static Progress.State initState;

	/// <summary>
	/// While this is zero, OnAppDomainUnload does nothing, so exit callbacks run only after startup
	/// has been counted; ResetStartupCount zeroes it.
	/// </summary>
	[FixedAddressValueType]
	internal static int startupCount;

	/// <summary>
	/// Returned to NotStarted by ResetProgressState.
	/// </summary>
	[FixedAddressValueType]
	internal static Progress.State progressState;

	/// <summary>
	/// Returned to NotStarted by ResetDomainState.
	/// </summary>
	[FixedAddressValueType]
	internal static Progress.State domainState;

	/// <summary>
	/// Capacity of the app-domain exit list in slots; _initatexit_app_domain sets it to 32 for a
	/// 128-byte block, so each slot is four bytes.
	/// </summary>
	[FixedAddressValueType]
	internal static uint __exit_list_size_app_domain;

	/// <summary>
	/// Start of the app-domain exit list, kept in the form returned by _encode_pointer, so it must
	/// pass through _decode_pointer before it is dereferenced.
	/// </summary>
	[FixedAddressValueType]
	internal unsafe static delegate*<void>* __onexitbegin_app_domain;

	/// <summary>
	/// End of the filled part of the list; set equal to the still-encoded start, so a new list is
	/// empty.
	/// </summary>
	[FixedAddressValueType]
	internal unsafe static delegate*<void>* __onexitend_app_domain;

	/// <summary>
	/// Raw GCHandle value behind the stored lock object; null means none. GetStoredObject turns it
	/// back into a GCHandle, and SetStoredObject and EnsureStoredObject clear it before a new
	/// handle is allocated.
	/// </summary>
	[FixedAddressValueType]
	internal unsafe static void* gcHandleCookie;

	/// <summary>
	/// Number of users of the stored lock object: EnsureStoredObject adds one, DecrementInitCount
	/// and ReleaseStoredObjectReference take one off, and reaching zero releases the object.
	/// </summary>
	[FixedAddressValueType]
	internal static int referenceCount;

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* _getFiberPtrId();

	[DllImport("msvcrt.dll", EntryPoint = "_amsg_exit", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void _amsg_exit(int code);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void __security_init_cookie();

	[DllImport("kernel32.dll", EntryPoint = "Sleep", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void Sleep(uint milliseconds);

	/// <summary>
	/// Both ThrowModuleLoadException overloads bind the same entry; InitializeNativeModule passes
	/// it the message read back from the GCHandle.
	/// </summary>
	[DllImport("msvcrt.dll", EntryPoint = "ThrowModuleLoadException", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void ThrowModuleLoadException(string message, Exception innerException);

	[DllImport("msvcrt.dll", EntryPoint = "ThrowModuleLoadException", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void ThrowModuleLoadException(string message);

	[DllImport("msvcrt.dll", EntryPoint = "ReportModuleFailure", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void ReportModuleFailure();

	[DllImport("msvcrt.dll", EntryPoint = "ThrowNestedModuleLoadException", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException);

	[DllImport("msvcrt.dll", EntryPoint = "RegisterModuleUninitializer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void RegisterModuleUninitializer(EventHandler handler);

	[DllImport("msvcrt.dll", EntryPoint = "_cexit", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void _cexit();

	[DllImport("msvcrt.dll", EntryPoint = "terminate", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void terminate();

	/// <summary>
	/// The ThisCall imports pass their first pointer as the object the native member works on, so
	/// argument order must match the native layout.
	/// </summary>
	[DllImport("msvcrt.dll", EntryPoint = "DestroyFacet", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern std.locale.facet* DestroyFacet(std.locale.facet* facet);

	[DllImport("msvcrt.dll", EntryPoint = "CopyNativeString", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern std.NativeString* CopyNativeString(std.NativeString* target, std.NativeString* source);

	[DllImport("msvcrt.dll", EntryPoint = "DestroyNativeString", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void DestroyNativeString(std.NativeString* text);

	[DllImport("msvcrt.dll", EntryPoint = "GetNativeStringChars", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern sbyte* GetNativeStringChars(std.NativeString* text);

	[DllImport("msvcrt.dll", EntryPoint = "malloc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* @new(uint size);

	/// <summary>
	/// Binds to the C runtime free, which does nothing for a null pointer.
	/// </summary>
	[DllImport("msvcrt.dll", EntryPoint = "free", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void delete(void* pointer);

	[DllImport("msvcrt.dll", EntryPoint = "free", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void DeleteArray(void* pointer);

	/// <summary>
	/// EnterLock and ExitLock take a lock kind; _Fac_tidy_m uses kind 0 and pairs each enter with
	/// one exit.
	/// </summary>
	[DllImport("msvcrt.dll", EntryPoint = "EnterLock", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void EnterLock(int lockKind);

	[DllImport("msvcrt.dll", EntryPoint = "ExitLock", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void ExitLock(int lockKind);

	[DllImport("msvcrt.dll", EntryPoint = "CopyException", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern std.exception* CopyException(std.exception* target, std.exception* source);

	[DllImport("msvcrt.dll", EntryPoint = "DestroyException", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void DestroyException(std.exception* exception);

	[DllImport("msvcrt.dll", EntryPoint = "abort", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void abort();

	/// <summary>
	/// Pointers stored through _encode_pointer are opaque until passed back through
	/// _decode_pointer; the exit-list start fields are kept in this encoded form.
	/// </summary>
	[DllImport("msvcrt.dll", EntryPoint = "_encode_pointer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* _encode_pointer(void* pointer);

	[DllImport("msvcrt.dll", EntryPoint = "_decode_pointer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* _decode_pointer(void* pointer);

	[DllImport("msvcrt.dll", EntryPoint = "_encoded_null", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* _encoded_null();

	[DllImport("msvcrt.dll", EntryPoint = "__FrameUnwindFilter", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int __FrameUnwindFilter(_EXCEPTION_POINTERS* pointers);

	[DllImport("msvcrt.dll", EntryPoint = "_purecall", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern int _purecall();

	/// <summary>
	/// memset, memcpy, memcmp and memmove take their count in bytes, not elements, so the image
	/// code multiplies pixel counts by bytes per pixel first.
	/// </summary>
	[DllImport("msvcrt.dll", EntryPoint = "memset", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* memset(void* destination, int value, uint count);

	[DllImport("msvcrt.dll", EntryPoint = "_vswprintf", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int _vswprintf(char* buffer, char* format, sbyte* arguments);

	[DllImport("msvcrt.dll", EntryPoint = "wcslen", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern uint wcslen(char* text);

	[DllImport("msvcrt.dll", EntryPoint = "strlen", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern uint strlen(sbyte* text);

	[DllImport("msvcrt.dll", EntryPoint = "memcpy", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* memcpy(void* destination, void* source, uint count);

	[DllImport("msvcrt.dll", EntryPoint = "getc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int getc(_iobuf* stream);

	[DllImport("msvcrt.dll", EntryPoint = "fclose", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int fclose(_iobuf* stream);

	[DllImport("msvcrt.dll", EntryPoint = "fseek", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int fseek(_iobuf* stream, int offset, int origin);

	[DllImport("msvcrt.dll", EntryPoint = "ftell", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int ftell(_iobuf* stream);

	[DllImport("msvcrt.dll", EntryPoint = "fwrite", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern uint fwrite(void* buffer, uint size, uint count, _iobuf* stream);

	[DllImport("msvcrt.dll", EntryPoint = "fread", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern uint fread(void* buffer, uint size, uint count, _iobuf* stream);

	[DllImport("msvcrt.dll", EntryPoint = "fopen", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern _iobuf* fopen(sbyte* fileName, sbyte* mode);

	[DllImport("msvcrt.dll", EntryPoint = "putc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int putc(int character, _iobuf* stream);

	/// <summary>
	/// Returns zero only when every compared byte is equal; IsEqualGUID depends on that.
	/// </summary>
	[DllImport("msvcrt.dll", EntryPoint = "memcmp", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int memcmp(void* first, void* second, uint count);

	[DllImport("msvcrt.dll", EntryPoint = "malloc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* NewArray(uint size);

	[DllImport("msvcrt.dll", EntryPoint = "GetExceptionMessage", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern sbyte* GetExceptionMessage(std.exception* exception);

	[DllImport("msvcrt.dll", EntryPoint = "feof", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int feof(_iobuf* stream);

	[DllImport("msvcrt.dll", EntryPoint = "abs", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern int abs(int value);

	[DllImport("msvcrt.dll", EntryPoint = "floor", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern double floor(double value);

	[DllImport("msvcrt.dll", EntryPoint = "memmove", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* memmove(void* destination, void* source, uint count);

	[DllImport("msvcrt.dll", EntryPoint = "_CxxThrowException", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void _CxxThrowException(void* exceptionObject, _s__ThrowInfo* throwInfo);

	[DllImport("msvcrt.dll", EntryPoint = "InitNativeString", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern std.NativeString* InitNativeString(std.NativeString* target, sbyte* text);

	[DllImport("msvcrt.dll", EntryPoint = "__CxxQueryExceptionSize", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern int __CxxQueryExceptionSize();

	[DllImport("msvcrt.dll", EntryPoint = "__CxxDetectRethrow", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int __CxxDetectRethrow(void* exceptionPointers);

	[DllImport("msvcrt.dll", EntryPoint = "__CxxUnregisterExceptionObject", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void __CxxUnregisterExceptionObject(void* storage, int rethrow);

	[DllImport("msvcrt.dll", EntryPoint = "__CxxExceptionFilter", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int __CxxExceptionFilter(void* exceptionPointers, void* type, int adjectives, void* buildObject);

	[DllImport("msvcrt.dll", EntryPoint = "_invalid_parameter_noinfo", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void _invalid_parameter_noinfo();

	[DllImport("msvcrt.dll", EntryPoint = "__CxxRegisterExceptionObject", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int __CxxRegisterExceptionObject(void* exceptionPointers, void* storage);

	[DllImport("msvcrt.dll", EntryPoint = "InitException", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern std.exception* InitException(std.exception* target, sbyte** message);

	[DllImport("msvcrt.dll", EntryPoint = "InitException", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern std.exception* InitException(std.exception* target);

	/// <summary>
	/// Returns an HRESULT, negative on failure, and writes the new reader through its last
	/// argument.
	/// </summary>
	[DllImport("wmvcore.dll", EntryPoint = "WMCreateSyncReader", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int WMCreateSyncReader(IUnknown* certificate, uint rights, IWMSyncReader** reader);

	[DllImport("msvcrt.dll", EntryPoint = "malloc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* malloc(uint size);

	[DllImport("msvcrt.dll", EntryPoint = "free", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void free(void* pointer);

	/// <summary>
	/// A value of uint.MaxValue in __native_dllmain_reason means no reason has been recorded; every
	/// other value, 0 and 1 included, counts as set.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsDllMainReasonSet()
	{
		int result;
		if (__native_dllmain_reason == uint.MaxValue)
		{
			result = 0;
		}
		else
		{
			result = 1;
		}
		return result != 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsDllMainProcessAttach()
	{
		return __native_dllmain_reason == 1u;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsDllMainProcessDetach()
	{
		return __native_dllmain_reason == 0u;
	}

	/// <summary>
	/// Same sentinel rule as IsDllMainReasonSet, applied to __native_vcclrit_reason.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsVcclrItReasonSet()
	{
		int result;
		if (__native_vcclrit_reason == uint.MaxValue)
		{
			result = 0;
		}
		else
		{
			result = 1;
		}
		return result != 0;
	}

	/// <summary>
	/// Managed initialisation is allowed when no DllMain reason is recorded or a vcclrit reason is;
	/// otherwise it is refused only while the reason is 1 or 0. Example: reason 2 with no vcclrit
	/// reason returns true, reason 1 returns false.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsSafeForManagedInit()
	{
		if (!IsDllMainReasonSet())
		{
			return true;
		}
		if (IsVcclrItReasonSet())
		{
			return true;
		}
		return !IsDllMainProcessAttach() && !IsDllMainProcessDetach();
	}

	internal unsafe static int KeepCookieAlive(void* cookie)
	{
		GC.KeepAlive(int.MaxValue);
		return 0;
	}

	/// <summary>
	/// True when per-process initialisation exists but has not run, or native initialisation
	/// exists, has not run and the native startup state is still __uninitialized; &amp;&amp; binds
	/// before ||, so each pair is tested on its own.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool NeedsStartupCleanup()
	{
		int result;
		if ((HasPerProcessInit() && !perProcessInitialized) || (HasNativeInit() && !nativeInitialized && __native_startup_state == __enative_startup_state.__uninitialized))
		{
			result = 1;
		}
		else
		{
			result = 0;
		}
		return result != 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsAppDomainUnloading()
	{
		return appDomainUnloading;
	}

	/// <summary>
	/// Each Reset or Clear method here returns one startup field to its first value (0, false or
	/// NotStarted), so a following startup pass sees that field as fresh.
	/// </summary>
	internal static void ResetStartupCount()
	{
		startupCount = 0;
	}

	internal static void ResetExitSignal()
	{
		exitSignal = 0;
	}

	internal static void ClearInitialized()
	{
		isInitialized = false;
	}

	internal static void ResetProgressState()
	{
		progressState = Progress.State.NotStarted;
	}

	internal static void ResetInitState()
	{
		initState = Progress.State.NotStarted;
	}

	internal static void ResetDomainState()
	{
		domainState = Progress.State.NotStarted;
	}

	internal static void ResetLockState()
	{
		lockState = Progress.State.NotStarted;
	}

	/// <summary>
	/// The message is stored in the handle before InitializeDefaultDomain runs, so if that call
	/// throws, a caller reading GetGCHandleTarget reports this step rather than an earlier one.
	/// </summary>
	internal unsafe static void ReportAppDomainLoadFailure(LanguageSupport* support)
	{
		SetGCHandleTarget((NativeHandle*)support, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		InitializeDefaultDomain();
	}

	/// <summary>
	/// Same pattern: the message names the unload registration, then OnAppDomainUnload is
	/// registered as the handler.
	/// </summary>
	[DebuggerStepThrough]
	internal unsafe static void ReportUnloadRegistrationFailure(LanguageSupport* support)
	{
		SetGCHandleTarget((NativeHandle*)support, "The C++ module failed to load during registration for the unload events.\n");
		RegisterModuleUninitializer(new EventHandler(OnAppDomainUnload));
	}

	internal static void RunAppExitCallback()
	{
		_app_exit_callback();
	}

	/// <summary>
	/// Runs the process exit callbacks and clears the initialised flags. Only when native startup
	/// was done from a static constructor does it call _cexit and put the native startup state back
	/// to __uninitialized, so a later native start can run again. Returns 0 in every case.
	/// </summary>
	internal unsafe static int OnProcessExit(void* cookie)
	{
		_exit_callback();
		perProcessInitialized = false;
		if (nativeInitializedFromCctor)
		{
			_cexit();
			__native_startup_state = __enative_startup_state.__uninitialized;
			nativeInitializedFromCctor = false;
		}
		nativeInitialized = false;
		return 0;
	}

	/// <summary>
	/// Needs a nonzero startupCount, and Interlocked.Exchange lets only the caller that still sees
	/// exitSignal at 0 go on. domainCount is decremented before the app-domain exit callbacks run,
	/// and only the caller that takes it to 0 tears down the default domain afterwards.
	/// </summary>
	[PrePrepareMethod]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal static void OnAppDomainUnload(object source, EventArgs arguments)
	{
		if (startupCount != 0 && Interlocked.Exchange(ref exitSignal, 1) == 0)
		{
			bool isLastDomain = Interlocked.Decrement(ref domainCount) == 0;
			_app_exit_callback();
			if (isLastDomain)
			{
				UninitializeDefaultDomain();
			}
		}
	}

	/// <summary>
	/// Undoes the domainCount increment made by InitializeNativeModule after a load failure, then
	/// runs the same exit steps as an unload. A failure during this cleanup is reported together
	/// with the original exception through ThrowNestedModuleLoadException; the second catch takes
	/// throws that are not Exception objects.
	/// </summary>
	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal unsafe static void ReleaseAfterFailure(LanguageSupport* support, Exception innerException)
	{
		try
		{
			bool isLastDomain = Interlocked.Decrement(ref domainCount) == 0;
			RunAppExitCallback();
			if (isLastDomain)
			{
				UninitializeDefaultDomain();
			}
		}
		catch (Exception ex)
		{
			ThrowNestedModuleLoadException(innerException, ex);
		}
		catch
		{
			ThrowNestedModuleLoadException(innerException, null);
		}
	}

	/// <summary>
	/// Stores the generic failure message, counts this domain and runs InitializeModule. Any
	/// exception is caught, the count is undone only if it was made, and the message then in the
	/// handle, which a later step may have replaced, is thrown as a module load exception wrapping
	/// the cause.
	/// </summary>
	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal unsafe static void InitializeNativeModule(LanguageSupport* support)
	{
		bool flag = false;
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			SetGCHandleTarget((NativeHandle*)support, "The C++ module failed to load.\n");
			// The increment and the flag are set inside the finally of an empty try, which the
			// runtime does not cut short with a thread abort, so the flag matches whether
			// domainCount was raised and the catch undoes it only then.
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
			}
			finally
			{
				Interlocked.Increment(ref domainCount);
				flag = true;
			}
			InitializeModule(support);
		}
		catch (Exception ex)
		{
			if (flag)
			{
				ReleaseAfterFailure(support, ex);
			}
			ThrowModuleLoadException(GetGCHandleTarget((NativeHandle*)support), ex);
		}
		catch
		{
			if (flag)
			{
				ReleaseAfterFailure(support, null);
			}
			ThrowModuleLoadException(GetGCHandleTarget((NativeHandle*)support), (Exception)null);
		}
	}

	/// <summary>
	/// Allocates the GCHandle that later holds failure messages in the first pointer-sized slot of
	/// the support object; it must run before SetGCHandleTarget or GetGCHandleTarget, and
	/// DestructLanguageSupport frees it.
	/// </summary>
	internal unsafe static LanguageSupport* ConstructLanguageSupport(LanguageSupport* support)
	{
		AllocateGCHandleCookie((NativeHandle*)support);
		return support;
	}

	internal unsafe static void DestructLanguageSupport(LanguageSupport* support)
	{
		FreeGCHandleCookie((NativeHandle*)support);
	}

	/// <summary>
	/// GCHandle.Alloc(null) makes a normal handle with no target; its IntPtr form is written into
	/// the first pointer-sized slot of the native object.
	/// </summary>
	[DebuggerStepThrough]
	internal unsafe static NativeHandle* AllocateGCHandleCookie(NativeHandle* handle)
	{
		IntPtr value = (IntPtr)GCHandle.Alloc(null);
		*(IntPtr*)handle = value;
		return handle;
	}

	/// <summary>
	/// After Free the slot is zeroed, so the native object no longer holds the value of a released
	/// handle.
	/// </summary>
	[DebuggerStepThrough]
	internal unsafe static void FreeGCHandleCookie(NativeHandle* handle)
	{
		IntPtr value = *(IntPtr*)handle;
		GCHandle gCHandle = (GCHandle)value;
		gCHandle.Free();
		*(IntPtr*)handle = IntPtr.Zero;
	}

	/// <summary>
	/// Replaces the handle's target with the string; the previous message is no longer reachable
	/// through the handle.
	/// </summary>
	[DebuggerStepThrough]
	internal unsafe static NativeHandle* SetGCHandleTarget(NativeHandle* handle, string target)
	{
		IntPtr value = *(IntPtr*)handle;
		GCHandle gCHandle = (GCHandle)value;
		gCHandle.Target = target;
		return handle;
	}

	/// <summary>
	/// Returns null while no message has been stored; the cast fails if the target is anything
	/// other than a string.
	/// </summary>
	internal unsafe static string GetGCHandleTarget(NativeHandle* handle)
	{
		IntPtr value = *(IntPtr*)handle;
		GCHandle gCHandle = (GCHandle)value;
		return (string)gCHandle.Target;
	}

	/// <summary>
	/// Returns the target unchanged; nothing is copied from source.
	/// </summary>
	[SpecialName]
	internal unsafe static std._Container_base_aux* AssignContainerBase(std._Container_base_aux* target, std._Container_base_aux* source)
	{
		return target;
	}

	/// <summary>
	/// The message text is read from a native string that starts 12 bytes into the exception
	/// object; GetRuntimeErrorMessage uses the same offset.
	/// </summary>
	internal unsafe static sbyte* GetLogicErrorMessage(std.logic_error* error)
	{
		return GetNativeStringChars((std.NativeString*)((byte*)error + 12));
	}

	internal unsafe static sbyte* GetRuntimeErrorMessage(std.runtime_error* error)
	{
		return GetNativeStringChars((std.NativeString*)((byte*)error + 12));
	}

	/// <summary>
	/// Registers the function on the app-domain exit list and aborts the process if registration
	/// reports a nonzero result, so the caller never continues without its cleanup scheduled.
	/// </summary>
	internal unsafe static void _AtModuleExit_m(delegate*<void> function)
	{
		if (_atexit_m_appdomain(function) != 0)
		{
			abort();
		}
	}

	/// <summary>
	/// A facet node is two 4-byte slots, the next node at offset 0 and the facet at offset 4,
	/// matching the 8-byte block RegisterFacet allocates.
	/// </summary>
	internal unsafe static std._Fac_node* InitFacetNode(std._Fac_node* node, std._Fac_node* next, std.locale.facet* facet)
	{
		*(std._Fac_node**)node = next;
		*(std.locale.facet**)((byte*)node + 4) = facet;
		return node;
	}

	/// <summary>
	/// Empties the facet list under lock kind 0. The lock is taken in a finally so the flag that
	/// records it cannot be lost, and the outer finally releases it only if it was taken. Each node
	/// is unlinked from the head before it is released.
	/// </summary>
	internal unsafe static void _Fac_tidy_m()
	{
		bool flag = false;
		int lockKind = 0;
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
			}
			finally
			{
				EnterLock(lockKind);
				flag = true;
			}
			while (facetList != null)
			{
				std._Fac_node* node = facetList;
				facetList = *(std._Fac_node**)facetList;
				// Flag 1 makes ReleaseFacetNode free the node's memory after destroying it.
				ReleaseFacetNode(node, 1u);
			}
		}
		finally
		{
			if (flag)
			{
				ExitLock(lockKind);
			}
		}
	}

	/// <summary>
	/// Destroys the node's contents, then frees the block when bit 0 of flags is set; the returned
	/// address is the node passed in either way.
	/// </summary>
	internal unsafe static void* ReleaseFacetNode(std._Fac_node* node, uint flags)
	{
		DestroyFacetNode(node);
		if ((flags & 1) != 0)
		{
			delete(node);
		}
		return node;
	}

	/// <summary>
	/// A registration made while the list is empty schedules _Fac_tidy_m at module exit, so cleanup
	/// is scheduled again each time the list starts from empty. Each call then pushes a new 8-byte
	/// node holding the facet at the head.
	/// </summary>
	internal unsafe static void RegisterFacet(std.locale.facet* facet)
	{
		if (facetList == null)
		{
			delegate*<void> cleanup = &_Fac_tidy_m;
			_AtModuleExit_m(cleanup);
		}
		std._Fac_node* ptr = (std._Fac_node*)@new(8u);
		bool flag = false;
		std._Fac_node* value;
		try
		{
			if (ptr != null)
			{
				*(std._Fac_node**)ptr = facetList;
				*(std.locale.facet**)((byte*)ptr + 4) = facet;
				value = ptr;
			}
			else
			{
				value = null;
			}
			// The flag is set only after the node is built, so the finally frees the block only
			// when building was cut short by an exception.
			flag = true;
		}
		finally
		{
			if (!flag)
			{
				delete(ptr);
			}
		}
		facetList = value;
	}

	[SpecialName]
	internal unsafe static std.MemoryRange* AssignMemoryRange(std.MemoryRange* target, std.MemoryRange* source)
	{
		return target;
	}

	/// <summary>
	/// Wraps the stored raw handle back into a GCHandle and returns it boxed, or null when no
	/// handle is stored.
	/// </summary>
	[DebuggerStepThrough]
	internal unsafe static ValueType GetStoredObject()
	{
		if (gcHandleCookie != null)
		{
			IntPtr value = new IntPtr(gcHandleCookie);
			return GCHandle.FromIntPtr(value);
		}
		return null;
	}

	/// <summary>
	/// Clears the field before allocating, so the new handle replaces the old value.
	/// </summary>
	[DebuggerStepThrough]
	internal unsafe static void SetStoredObject(object value)
	{
		gcHandleCookie = null;
		AllocateStoredObjectHandle(value);
	}

	/// <summary>
	/// Reports whether GetLockTarget currently yields an object; the Try lock helpers act only when
	/// it does.
	/// </summary>
	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool HasStoredObject()
	{
		int result;
		if (GetLockTarget() == null)
		{
			result = 0;
		}
		else
		{
			result = 1;
		}
		return result != 0;
	}

	/// <summary>
	/// On first use a fresh object becomes the lock target and the count starts at 0; every call
	/// then adds one. Example: two calls leave referenceCount at 2 and the same object in place.
	/// </summary>
	[DebuggerStepThrough]
	internal unsafe static void EnsureStoredObject()
	{
		if (!HasStoredObject())
		{
			object obj = new object();
			gcHandleCookie = null;
			AllocateStoredObjectHandle(obj);
			referenceCount = 0;
		}
		referenceCount = referenceCount + 1;
	}

	/// <summary>
	/// Each call removes one use; when the count reaches 0 the stored object is released. Example:
	/// after two EnsureStoredObject calls, the second decrement releases it.
	/// </summary>
	[DebuggerStepThrough]
	internal static void DecrementInitCount()
	{
		referenceCount = referenceCount - 1;
		if (referenceCount == 0)
		{
			ReleaseStoredObject();
		}
	}

	/// <summary>
	/// Enter and Exit must be paired on the same thread, as Monitor requires.
	/// </summary>
	[DebuggerStepThrough]
	internal static void LockStoredObject()
	{
		Monitor.Enter(GetLockTarget());
	}

	[DebuggerStepThrough]
	internal static void UnlockStoredObject()
	{
		Monitor.Exit(GetLockTarget());
	}

	/// <summary>
	/// Locks only when a stored object exists and returns whether it did, so a caller unlocks only
	/// after a true result.
	/// </summary>
	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool TryLockStoredObject()
	{
		bool flag = false;
		if (HasStoredObject())
		{
			Monitor.Enter(GetLockTarget());
			flag = true;
		}
		return flag;
	}

	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool TryUnlockStoredObject()
	{
		bool flag = false;
		if (HasStoredObject())
		{
			Monitor.Exit(GetLockTarget());
			flag = true;
		}
		return flag;
	}

	/// <summary>
	/// Creates the object if needed, counts the new use, and reports whether an object is now
	/// present.
	/// </summary>
	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool InitializeAndCheckStoredObject()
	{
		EnsureStoredObject();
		return HasStoredObject();
	}

	[DebuggerStepThrough]
	internal static void ReleaseStoredObjectReference()
	{
		referenceCount = referenceCount - 1;
		if (referenceCount == 0)
		{
			ReleaseStoredObject();
		}
	}

	/// <summary>
	/// Gives the module exit list a 128-byte block from the global heap, recorded as 32 slots with
	/// start and end equal and the start kept encoded. Returns 1 on success and 0, leaving the list
	/// alone, when no stored object could be set up.
	/// </summary>
	[DebuggerStepThrough]
	internal unsafe static int _initatexit_m()
	{
		int result = 0;
		if (InitializeAndCheckStoredObject())
		{
			IntPtr intPtr = Marshal.AllocHGlobal(128);
			onExitBegin = (delegate*<void>*)_encode_pointer(intPtr.ToPointer());
			onExitEnd = onExitBegin;
			exitListSize = 32u;
			result = 1;
		}
		return result;
	}

	/// <summary>
	/// Same set-up for the app-domain exit list, but it returns 1 whether or not the list was
	/// created.
	/// </summary>
	[DebuggerStepThrough]
	internal unsafe static int _initatexit_app_domain()
	{
		if (InitializeAndCheckStoredObject())
		{
			IntPtr intPtr = Marshal.AllocHGlobal(128);
			__onexitbegin_app_domain = (delegate*<void>*)_encode_pointer(intPtr.ToPointer());
			__onexitend_app_domain = __onexitbegin_app_domain;
			__exit_list_size_app_domain = 32u;
		}
		return 1;
	}

	/// <summary>
	/// The handle of the module that defines ThisModule, used to resolve metadata tokens against
	/// this module.
	/// </summary>
	[DebuggerStepThrough]
	internal static ModuleHandle GetThisModuleHandle()
	{
		return typeof(ThisModule).Module.ModuleHandle;
	}

	/// <summary>
	/// The incoming pointer value is treated as a method metadata token, resolved in this module,
	/// and replaced by the native entry point of that method.
	/// </summary>
	[DebuggerStepThrough]
	internal unsafe static delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
	{
		ModuleHandle moduleHandle = GetThisModuleHandle();
		RuntimeMethodHandle methodHandle = moduleHandle.ResolveMethodHandle((int)methodToken);
		IntPtr functionPointer = methodHandle.GetFunctionPointer();
		return (delegate*<void*>)functionPointer.ToPointer();
	}

	/// <summary>
	/// Copies up to and including the terminating zero; dest must have room for the source length
	/// plus one char.
	/// </summary>
	internal unsafe static void CopyWideString(char* source, char* dest)
	{
		while (*source != '\0')
		{
			*dest = *source;
			dest++;
			source++;
		}
		*dest = '\0';
	}

	/// <summary>
	/// Frees any old buffer, then stores a new wide copy, or null for a null input. Size: "abc"
	/// gives length 3, count 4, 8 bytes; a count above int.MaxValue asks for uint.MaxValue bytes
	/// instead of letting count * 2 wrap to a small size. Each byte is widened as a signed value,
	/// so bytes 0x80 to 0xFF become chars U+FF80 to U+FFFF.
	/// </summary>
	internal unsafe static void AssignFromAnsi(EOStringU* text, sbyte* ansi)
	{
		if (*(char**)text != null)
		{
			delete(*(char**)text);
		}
		if (ansi != null)
		{
			uint length = strlen(ansi);
			uint count = length + 1u;
			uint size = ((count <= int.MaxValue) ? (count * 2u) : uint.MaxValue);
			*(char**)text = (char*)@new(size);
			char* dest = *(char**)text;
			while (*ansi != 0)
			{
				*dest = (char)(ushort)(*ansi);
				dest++;
				ansi++;
			}
			*dest = '\0';
		}
		else
		{
			*(char**)text = null;
		}
	}

	/// <summary>
	/// Layout: offset 0 holds the wide buffer and the pointer-sized slot after it a second
	/// buffer pointer. Both start null, which means an empty string.
	/// </summary>
	internal unsafe static EOStringU* InitEmptyString(EOStringU* text)
	{
		*(char**)text = null;
		*(void**)((byte*)text + sizeof(void*)) = null;
		return text;
	}

	/// <summary>
	/// Initialises raw storage as a copy of source; the second slot of the new string starts null
	/// whatever source holds there.
	/// </summary>
	internal unsafe static EOStringU* InitFromString(EOStringU* text, EOStringU* source)
	{
		*(void**)((byte*)text + sizeof(void*)) = null;
		// An empty source has a null buffer, and so does the copy.
		if (*(char**)source == null)
		{
			*(char**)text = null;
			return text;
		}
		int count = GetWideLength(source) + 1;
		// Size is computed in int: a count above int.MaxValue becomes -1, which the uint cast
		// turns into uint.MaxValue, matching the other constructors.
		int size = (((uint)count <= int.MaxValue) ? (count * 2) : (-1));
		*(char**)text = (char*)@new((uint)size);
		CopyWideString(*(char**)source, *(char**)text);
		return text;
	}

	/// <summary>
	/// Like AssignFromAnsi but for uninitialised storage: nothing is freed first, both slots are
	/// set, and bytes are widened the same signed way.
	/// </summary>
	internal unsafe static EOStringU* InitFromAnsi(EOStringU* text, sbyte* ansi)
	{
		*(void**)((byte*)text + sizeof(void*)) = null;
		if (ansi == null)
		{
			*(char**)text = null;
		}
		else
		{
			uint length = strlen(ansi);
			uint count = length + 1u;
			uint size = ((count <= int.MaxValue) ? (count * 2u) : uint.MaxValue);
			*(char**)text = (char*)@new(size);
			char* dest = *(char**)text;
			while (*ansi != 0)
			{
				*dest = (char)(ushort)(*ansi);
				dest++;
				ansi++;
			}
			*dest = '\0';
		}
		return text;
	}

	/// <summary>
	/// Uses wcslen and CopyWideString, so the copy keeps every char of the source, terminator
	/// included.
	/// </summary>
	internal unsafe static EOStringU* InitFromWide(EOStringU* text, char* wide)
	{
		*(void**)((byte*)text + sizeof(void*)) = null;
		if (wide == null)
		{
			*(char**)text = null;
		}
		else
		{
			uint length = wcslen(wide);
			uint count = length + 1u;
			uint size = ((count <= int.MaxValue) ? (count * 2u) : uint.MaxValue);
			*(char**)text = (char*)@new(size);
			CopyWideString(wide, *(char**)text);
		}
		return text;
	}

	/// <summary>
	/// Frees both owned buffers and leaves both slots null, so the string reads as empty and can be
	/// reused or assigned again.
	/// </summary>
	internal unsafe static void ClearString(EOStringU* text)
	{
		FreeStringBuffers(text);
	}

	internal unsafe static EOStringU* AssignString(EOStringU* text, EOStringU* source)
	{
		// Assigning a string to itself would free the buffer it copies from. An empty source
		// leaves the freed string empty.
		if (text == source)
		{
			return text;
		}
		FreeStringBuffers(text);
		if (*(char**)source == null)
		{
			return text;
		}
		// Example: a 5-char source gives count 6 and a 12-byte buffer.
		uint count = (uint)(GetWideLength(source) + 1);
		uint size = ((count <= int.MaxValue) ? (count * 2u) : uint.MaxValue);
		*(char**)text = (char*)@new(size);
		CopyWideString(*(char**)source, *(char**)text);
		return text;
	}

	/// <summary>
	/// FreeStringBuffers runs first, so it also drops the second slot, and AssignFromAnsi then
	/// finds a null buffer and frees nothing more.
	/// </summary>
	internal unsafe static void AssignAnsi(EOStringU* text, sbyte* ansi)
	{
		FreeStringBuffers(text);
		AssignFromAnsi(text, ansi);
	}

	/// <summary>
	/// The source terminator is copied too, as the byte count (length + 1) * 2 includes it.
	/// </summary>
	internal unsafe static void AssignWide(EOStringU* text, char* wide)
	{
		FreeStringBuffers(text);
		uint length = wcslen(wide);
		uint count = length + 1u;
		uint size = ((count <= int.MaxValue) ? (count * 2u) : uint.MaxValue);
		*(char**)text = (char*)@new(size);
		memcpy(*(char**)text, wide, (length + 1u) * 2u);
	}

	/// <summary>
	/// Each slot is set to null right after it is freed, so a repeated call or a later assignment
	/// does not free the same block twice.
	/// </summary>
	internal unsafe static void FreeStringBuffers(EOStringU* text)
	{
		if (*(char**)text != null)
		{
			delete(*(char**)text);
			*(char**)text = null;
		}
		// The pointer after it is a separate owned buffer and is freed along with the main one.
		if (*(void**)((byte*)text + sizeof(void*)) != null)
		{
			delete(*(void**)((byte*)text + sizeof(void*)));
			*(void**)((byte*)text + sizeof(void*)) = null;
		}
	}

	/// <summary>
	/// Returns 0 for an empty string, whose buffer is null.
	/// </summary>
	internal unsafe static int GetWideLength(EOStringU* text)
	{
		if (*(char**)text != null)
		{
			return (int)wcslen(*(char**)text);
		}
		return 0;
	}

	/// <summary>
	/// Converts width * height pixels in one pass, not one row: each 3-byte group b0, b1, b2
	/// becomes b0 | b1 &lt;&lt; 8 | b2 &lt;&lt; 16 with the top byte forced to 0xFF by the mask
	/// -16777216. Example: bytes 10, 20, 30 give 0xFF1E140A. The source must hold no row padding.
	/// </summary>
	internal unsafe static void Convert24To32BitRow(MediaReader* reader, byte* bits24, int width, int height, uint* bits32)
	{
		for (int remaining = width * height; remaining != 0; remaining--)
		{
			*bits32 = (uint)(*bits24 | -16777216 | bits24[1] << 8 | bits24[2] << 16);
			bits32++;
			bits24 += 3;
		}
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool IsVideoObjectValid(DSVideoObject* videoObject)
	{
		return true;
	}

	/// <summary>
	/// Delegates to GetPin with the input direction; GetOutputPin does the same for output.
	/// </summary>
	internal unsafe static IPin* GetInputPin(DSVideoObject* videoObject, IBaseFilter* filter, int pinNumber)
	{
		return GetPin(videoObject, filter, _PinDirection.PINDIR_INPUT, pinNumber);
	}

	internal unsafe static IPin* GetOutputPin(DSVideoObject* videoObject, IBaseFilter* filter, int pinNumber)
	{
		return GetPin(videoObject, filter, _PinDirection.PINDIR_OUTPUT, pinNumber);
	}

	/// <summary>
	/// Layout: offset 0 holds the data, then, from offset P (the pointer size), the count of bits
	/// in use at P, the capacity in bytes at P + 4, and an int at P + 8 that is also cleared.
	/// </summary>
	internal unsafe static ObnozoBitVector* InitBitVector(ObnozoBitVector* vector, int maxByteSize)
	{
		*(byte**)vector = (byte*)@new((uint)maxByteSize);
		*(int*)((byte*)vector + sizeof(void*) + 4) = maxByteSize;
		*(int*)((byte*)vector + sizeof(void*)) = 0;
		*(int*)((byte*)vector + sizeof(void*) + 8) = 0;
		// The capacity and counts are written even if allocation fails, so later calls still see a
		// consistent size; only the zero fill is skipped.
		if (*(byte**)vector != null)
		{
			memset(*(byte**)vector, 0, (uint)maxByteSize);
		}
		return vector;
	}

	/// <summary>
	/// Only the data is freed and nulled; the stored capacity and bit count stay as they were.
	/// </summary>
	internal unsafe static void FreeBitVector(ObnozoBitVector* vector)
	{
		if (*(byte**)vector != null)
		{
			delete(*(byte**)vector);
			*(byte**)vector = null;
		}
	}

	/// <summary>
	/// Zeroes the whole capacity, not just the used bytes, and resets the bit count to 0.
	/// </summary>
	internal unsafe static void ClearBitVector(ObnozoBitVector* vector)
	{
		if (*(byte**)vector != null)
		{
			memset(*(byte**)vector, 0, (uint)(*(int*)((byte*)vector + sizeof(void*) + 4)));
		}
		*(int*)((byte*)vector + sizeof(void*)) = 0;
	}

	/// <summary>
	/// The new buffer is capacity-sized and filled in full, but outputSize reports only the bytes
	/// holding used bits, rounded up: 13 bits give (13 + 7) / 8 = 2. *output is set whenever
	/// allocation succeeds, even if size stays 0 because the vector has no data, so the caller owns
	/// it in that case too.
	/// </summary>
	internal unsafe static void CopyBitVectorBytes(ObnozoBitVector* vector, byte** output, int* outputSize)
	{
		*outputSize = 0;
		*output = (byte*)@new((uint)(*(int*)((byte*)vector + sizeof(void*) + 4)));
		if (*output != null && *(byte**)vector != null)
		{
			memcpy(*output, *(byte**)vector, (uint)(*(int*)((byte*)vector + sizeof(void*) + 4)));
			*outputSize = (*(int*)((byte*)vector + sizeof(void*)) + 7) / 8;
		}
	}

	internal unsafe static byte* GetBitVectorData(ObnozoBitVector* vector)
	{
		return *(byte**)vector;
	}

	/// <summary>
	/// Searches the first maxSearchCount palette entries by squared distance over the three low
	/// bytes; the top byte does not count. The start value 16777215 exceeds the largest possible
	/// distance 3 * 255 * 255 = 195075, so the first entry examined becomes best, and strict &lt;
	/// keeps the earlier entry on a tie. Example: colour (10, 20, 30) against (0, 0, 0) at distance
	/// 1400 and (12, 20, 28) at distance 8 gives index 1.
	/// </summary>
	internal unsafe static byte FindNearestPaletteIndex(uint color, uint* palette, uint maxSearchCount, long* errors)
	{
		uint bestDistance = 16777215u;
		byte bestIndex = 0;
		for (uint i = 0u; i < maxSearchCount; i++)
		{
			uint entry = palette[i];
			int entryR = (int)(entry & 255u);
			int entryG = (int)((entry & 65280u) >> 8);
			int entryB = (int)((entry & 16711680u) >> 16);
			int colorR = (int)(color & 255u);
			int colorG = (int)((color & 65280u) >> 8);
			int colorB = (int)((color & 16711680u) >> 16);
			uint distance = (uint)((entryR - colorR) * (entryR - colorR) + (entryG - colorG) * (entryG - colorG) + (entryB - colorB) * (entryB - colorB));
			if (distance == 0u)
			{
				*errors = 0L;
				return (byte)i;
			}
			if (distance < bestDistance)
			{
				bestIndex = (byte)i;
				bestDistance = distance;
			}
		}
		uint best = palette[bestIndex];
		short* channelErrors = (short*)errors;
		// Errors are palette entry minus colour, per byte, as signed 16-bit values; with the
		// example above they are 2, 0, -2 and the top-byte difference.
		channelErrors[0] = (short)((byte)best - (byte)color);
		channelErrors[1] = (short)((short)((best & 65280u) >> 8) - (short)((color & 65280u) >> 8));
		channelErrors[2] = (short)((short)((best & 16711680u) >> 16) - (short)((color & 16711680u) >> 16));
		channelErrors[3] = (short)((short)((best & 4278190080u) >> 24) - (short)((color & 4278190080u) >> 24));
		return bestIndex;
	}

	/// <summary>
	/// Spreads a quantisation error to a neighbour pixel: each channel loses factor * error / 16,
	/// so a positive error, where the palette entry was higher, lowers that channel. Integer
	/// division truncates toward zero: factor 7 with error 16 subtracts 7, with error 3 subtracts
	/// 21 / 16 = 1. Each channel is clamped to 0..255 before repacking.
	/// </summary>
	internal unsafe static void ApplyDitherError(uint* pixel, short* errors, int factor)
	{
		uint value = *pixel;
		int red = (int)(value & 255u);
		int green = (int)((value & 65280u) >> 8);
		int blue = (int)((value & 16711680u) >> 16);
		int alpha = (int)(value >> 24);
		red = red - factor * errors[0] / 16;
		green = green - factor * errors[1] / 16;
		blue = blue - factor * errors[2] / 16;
		alpha = alpha - factor * errors[3] / 16;
		if (red > 255)
		{
			red = 255;
		}
		else if (red < 0)
		{
			red = 0;
		}
		if (green > 255)
		{
			green = 255;
		}
		else if (green < 0)
		{
			green = 0;
		}
		if (blue > 255)
		{
			blue = 255;
		}
		else if (blue < 0)
		{
			blue = 0;
		}
		if (alpha > 255)
		{
			alpha = 255;
		}
		else if (alpha < 0)
		{
			alpha = 0;
		}
		*pixel = (uint)MakeArgb(red, green, blue, alpha);
	}

	/// <summary>
	/// Does no masking, so each input must already be in 0..255 or its bits spill into the next
	/// channel; ApplyDitherError clamps its values before calling it.
	/// </summary>
	internal static int MakeArgb(int red, int green, int blue, int alpha)
	{
		return red | (green << 8) | (blue << 16) | (alpha << 24);
	}

	internal unsafe static ObnozoImgDither* InitDither(ObnozoImgDither* dither)
	{
		*(int*)dither = 0;
		return dither;
	}

	/// <summary>
	/// Keeps bytes 1 and 3 and swaps bytes 0 and 2 of each colour, so 0x11223344 becomes
	/// 0x11443322; running it twice restores the input.
	/// </summary>
	internal unsafe static void SwapRedBlue(uint* colors, int count)
	{
		for (int i = 0; i < count; i++)
		{
			colors[i] = (colors[i] & 0xFF00FF00u) | ((colors[i] & 255u) << 16) | ((colors[i] & 16711680u) >> 16);
		}
	}

	/// <summary>
	/// Composites src over dest with straight alpha: out alpha = As + Ad(1 - As), and each colour =
	/// (Cs As + Cd Ad (1 - As)) / out alpha, scaled back to 0..255 and truncated. Example: src red
	/// 255 at alpha 128 over opaque black gives out alpha 1 and red of about 255 * 0.502 = 128. A
	/// fully opaque src gives its own colour.
	/// </summary>
	internal unsafe static void BlendPixel(uint src, uint* dest)
	{
		uint srcR = src & 255u;
		uint srcG = (src & 65280u) >> 8;
		uint srcB = (src & 16711680u) >> 16;
		uint srcA = src >> 24;
		uint destR = *dest & 255u;
		uint destG = (*dest & 65280u) >> 8;
		uint destB = (*dest & 16711680u) >> 16;
		uint destA = *dest >> 24;
		float srcBlue = (float)(srcB / 255d);
		float srcGreen = (float)(srcG / 255d);
		float srcRed = (float)(srcR / 255d);
		float srcAlpha = (float)(srcA / 255d);
		float destBlue = (float)(destB / 255d);
		float destGreen = (float)(destG / 255d);
		float destRed = (float)(destR / 255d);
		float destAlpha = (float)(destA / 255d);
		destA = (uint)((srcAlpha + destAlpha * (1d - srcAlpha)) * 255d);
		float outAlpha = (float)(srcAlpha + destAlpha * (1d - srcAlpha));
		destR = (uint)(((double)srcRed * (double)srcAlpha + (double)destRed * (double)destAlpha * (1d - srcAlpha)) * 255d / outAlpha);
		destG = (uint)(((double)srcGreen * (double)srcAlpha + (double)destGreen * (double)destAlpha * (1d - srcAlpha)) * 255d / outAlpha);
		destB = (uint)(((double)srcBlue * (double)srcAlpha + (double)destBlue * (double)destAlpha * (1d - srcAlpha)) * 255d / outAlpha);
		// The colour results are capped at 255 to absorb rounding; alpha needs no cap since it
		// cannot exceed 1 before scaling.
		if (destR > 255u)
		{
			destR = 255u;
		}
		if (destG > 255u)
		{
			destG = 255u;
		}
		if (destB > 255u)
		{
			destB = 255u;
		}
		*dest = destR | (destG << 8) | (destB << 16) | (destA << 24);
	}

	internal unsafe static ObnozoImgFunc* InitImgFunc(ObnozoImgFunc* imgFunc)
	{
		*(int*)imgFunc = 0;
		return imgFunc;
	}

	/// <summary>
	/// Routes the two 16-bit formats to Blend16BitAlpha and the two 32-bit formats to
	/// Blend32BitAlpha; any other format returns false and leaves destbits untouched.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool BlendImages(ObnozoImgFunc* imgFunc, byte* srcbits, byte* destbits, OBNOZO_IMG_FORMAT format, int width, int height)
	{
		bool result;
		if (format == OBNOZO_IMG_FORMAT.OBNOZO_IMG_TYPE_8BIT_ALPHA || format == OBNOZO_IMG_FORMAT.OBNOZO_IMG_TYPE_16BIT_INDEXED)
		{
			result = Blend16BitAlpha(imgFunc, srcbits, destbits, width, height);
		}
		else if (format == OBNOZO_IMG_FORMAT.OBNOZO_IMG_TYPE_32BIT_BGRNA || format == OBNOZO_IMG_FORMAT.OBNOZO_IMG_TYPE_32BIT_BGRA)
		{
			result = Blend32BitAlpha(imgFunc, srcbits, destbits, width, height);
		}
		else
		{
			result = false;
		}
		return result;
	}

	/// <summary>
	/// A 16-bit source pixel with its top bit 0x8000 set replaces the destination pixel outright;
	/// with the bit clear the destination is kept. No partial blending happens.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool Blend16BitAlpha(ObnozoImgFunc* imgFunc, byte* srcbits, byte* destbits, int width, int height)
	{
		ushort* source = (ushort*)srcbits;
		ushort* target = (ushort*)destbits;
		for (int i = 0; i < width * height; i++)
		{
			if ((source[i] & 0x8000) != 0)
			{
				target[i] = source[i];
			}
		}
		return true;
	}

	/// <summary>
	/// Byte 3 of each 4-byte pixel is the source alpha; a zero alpha leaves the pixel alone,
	/// otherwise all four bytes, the alpha byte included, become (src * a + dest * (255 - a)) /
	/// 255. Example: src 200, dest 100, a 128 give (25600 + 12700) / 255 = 150.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool Blend32BitAlpha(ObnozoImgFunc* imgFunc, byte* srcbits, byte* destbits, int width, int height)
	{
		for (int i = 0; i < width * height * 4; i += 4)
		{
			int alpha = srcbits[i + 3];
			if (alpha != 0)
			{
				for (int channel = 0; channel < 4; channel++)
				{
					int value = (srcbits[i + channel] * alpha + destbits[i + channel] * (255 - alpha)) / 255;
					if (255 < value)
					{
						value = 255;
					}
					destbits[i + channel] = (byte)value;
				}
			}
		}
		return true;
	}

	/// <summary>
	/// Draws the source at (x, y) in the destination, both stored bottom-up, clipping by trimming
	/// the column and row ranges. Example: srcwidth 10 at x = -3 starts at column 3, so source
	/// columns 3..9 land on 0..6; at x = 5 with destwidth 8, endX is 3 and columns 0..2 land on
	/// 5..7. Formats other than the 16-bit and 32-bit ones return false.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool DrawImageAt(ObnozoImgFunc* imgFunc, byte* srcbits, int srcwidth, int srcheight, byte* destbits, int destwidth, int destheight, OBNOZO_IMG_FORMAT format, int x, int y)
	{
		int bitsPerPixel = GetBitsPerPixel(format);
		int bytesPerPixel = bitsPerPixel / 8;
		int destStride = destwidth * bitsPerPixel / 8;
		int srcStride = srcwidth * bitsPerPixel / 8;
		int startX = ((x < 0) ? (0 - x) : 0);
		int startY = ((y < 0) ? (0 - y) : 0);
		int endX = ((srcwidth + x > destwidth) ? (destwidth - x) : srcwidth);
		int endY = ((srcheight + y > destheight) ? (destheight - y) : srcheight);
		if (format == OBNOZO_IMG_FORMAT.OBNOZO_IMG_TYPE_8BIT_ALPHA || format == OBNOZO_IMG_FORMAT.OBNOZO_IMG_TYPE_16BIT_INDEXED)
		{
			for (int row = startY; row < endY; row++)
			{
				for (int column = startX; column < endX; column++)
				{
					int srcIndex = (srcheight - 1 - row) * srcStride + column * bytesPerPixel;
					// Byte 1 holds the high byte of the little-endian 16-bit pixel, so 0x80 there
					// is the same top bit that Blend16BitAlpha tests.
					if ((srcbits[srcIndex + 1] & 0x80) != 0)
					{
						int destIndex = (destheight - 1 - (row + y)) * destStride + (column + x) * bytesPerPixel;
						destbits[destIndex] = srcbits[srcIndex];
						destbits[destIndex + 1] = srcbits[srcIndex + 1];
					}
				}
			}
			return true;
		}
		if (format == OBNOZO_IMG_FORMAT.OBNOZO_IMG_TYPE_32BIT_BGRNA || format == OBNOZO_IMG_FORMAT.OBNOZO_IMG_TYPE_32BIT_BGRA)
		{
			for (int row = startY; row < endY; row++)
			{
				for (int column = startX; column < endX; column++)
				{
					int srcIndex = (srcheight - 1 - row) * srcStride + column * bytesPerPixel;
					int alpha = srcbits[srcIndex + 3];
					if (alpha != 0)
					{
						int destIndex = (destheight - 1 - (row + y)) * destStride + (column + x) * bytesPerPixel;
						byte inverse = (byte)(255u - (uint)alpha);
						destbits[destIndex] = (byte)((srcbits[srcIndex] * alpha + destbits[destIndex] * inverse) / 255);
						destbits[destIndex + 1] = (byte)((srcbits[srcIndex + 1] * alpha + destbits[destIndex + 1] * inverse) / 255);
						destbits[destIndex + 2] = (byte)((srcbits[srcIndex + 2] * alpha + destbits[destIndex + 2] * inverse) / 255);
						// Colour bytes are mixed by the source alpha, while the destination alpha
						// becomes the sum of both alphas capped at 255.
						int newAlpha = alpha + destbits[destIndex + 3];
						destbits[destIndex + 3] = (byte)((255 < newAlpha) ? 255 : newAlpha);
					}
				}
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// Copies each row into a new buffer whose row length is rounded up to a multiple of 4, with
	/// the extra bytes zeroed by memset. Example: rowSize 30 leaves remainder 2, so padding is 2,
	/// rows become 32 bytes and height 10 gives 320 bytes. The caller owns *paddedOutput;
	/// sizeOutput may be null.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool PadRows(ObnozoImgFunc* imgFunc, byte* unpaddedBits, int rowSize, int height, byte** paddedOutput, int* sizeOutput)
	{
		int padding = 0;
		if (rowSize % 4 == 1)
		{
			padding = 3;
		}
		else if (rowSize % 4 == 2)
		{
			padding = 2;
		}
		else if (rowSize % 4 == 3)
		{
			padding = 1;
		}
		int paddedRowSize = rowSize + padding;
		int size = paddedRowSize * height;
		byte* ptr = (byte*)@new((uint)size);
		memset(ptr, 0, (uint)size);
		for (int row = 0; row < height; row++)
		{
			memcpy(ptr + row * paddedRowSize, unpaddedBits + row * rowSize, (uint)rowSize);
		}
		*paddedOutput = ptr;
		if (sizeOutput != null)
		{
			*sizeOutput = size;
		}
		return true;
	}

	/// <summary>
	/// Same byte swap as SwapRedBlue for one value; -16711936 is the mask 0xFF00FF00 written as an
	/// int.
	/// </summary>
	internal unsafe static void SwapBgraChannels(int* bgra)
	{
		*bgra = ((*bgra & 255) << 16) | (*bgra & -16711936) | ((*bgra & 16711680) >> 16);
	}

	/// <summary>
	/// Reads both inputs as bottom-up images of the same width and height, blends each pixel pair
	/// with BlendColors and writes the result as 32-bit BGRA into a new width * height * 4 byte
	/// buffer. *result is set before the null check, so it is null when allocation fails and owned
	/// by the caller otherwise.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool BlendWithFactors(ObnozoImgFunc* imgFunc, byte* srcbits, OBNOZO_IMG_FORMAT srcFormat, byte* destbits, OBNOZO_IMG_FORMAT destFormat, int width, int height, OBNOZO_BLEND_FACTOR srcFactor, OBNOZO_BLEND_FACTOR destFactor, byte** result)
	{
		if (srcbits == null || destbits == null)
		{
			*result = null;
			return false;
		}
		int size = width * height * 4;
		byte* ptr = (byte*)@new((uint)size);
		*result = ptr;
		if (ptr == null)
		{
			return false;
		}
		for (int x = 0; x < width; x++)
		{
			for (int y = 0; y < height; y++)
			{
				int srcColor = GetPixelInt(srcbits, width, height, srcFormat, null, x, y, OBNOZO_ROWORDER.OBNOZO_ROWORDER_BOTTOM_UP, -1);
				int destColor = GetPixelInt(destbits, width, height, destFormat, null, x, y, OBNOZO_ROWORDER.OBNOZO_ROWORDER_BOTTOM_UP, -1);
				SetPixelInt(ptr, width, height, OBNOZO_IMG_FORMAT.OBNOZO_IMG_TYPE_32BIT_BGRA, null, x, y, BlendColors(imgFunc, srcColor, destColor, srcFactor, destFactor));
			}
		}
		return true;
	}

	/// <summary>
	/// Copies rows bottom-up into the destination at (destX, destY). Rows that fall above the
	/// destination with a negative destY are skipped by starting at -destY, rows past the bottom
	/// end the loop, and a source wider than the space right of destX is cut to (destw - destX) *
	/// bytesPerPixel bytes per row.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool PasteImageClipped(ObnozoImgFunc* imgFunc, byte* destbits, int destw, int desth, int destX, int destY, byte* srcbits, int srcw, int srch, int bppOfBoth)
	{
		if (destbits == null || srcbits == null)
		{
			return false;
		}
		int bytesPerPixel = bppOfBoth / 8;
		int srcStride = srcw * bytesPerPixel;
		int destStride = destw * bytesPerPixel;
		int startRow = ((destY < 0) ? (0 - destY) : 0);
		int rowBytes = ((srcw + destX > destw) ? ((destw - destX) * bytesPerPixel) : srcStride);
		for (int row = startRow; row < srch && row + destY < desth; row++)
		{
			byte* source = srcbits + (srch - 1 - row) * srcStride;
			byte* target = destbits + (desth - 1 - (destY + row)) * destStride + destX * bytesPerPixel;
			memcpy(target, source, (uint)rowBytes);
		}
		return true;
	}

	/// <summary>
	/// Returns the total padding bytes over all rows when each row is rounded up to a multiple of
	/// 4. Example: width 10 at 24 bpp gives 30-byte rows with 2 bytes of padding each, so height 5
	/// gives 10.
	/// </summary>
	internal unsafe static int ComputePaddingBytes(ObnozoImgFunc* imgFunc, int width, int height, int bpp)
	{
		int rowBytes = width * bpp / 8;
		int padding = 0;
		if (rowBytes % 4 == 1)
		{
			padding = 3;
		}
		else if (rowBytes % 4 == 2)
		{
			padding = 2;
		}
		else if (rowBytes % 4 == 3)
		{
			padding = 1;
		}
		return padding * height;
	}

	/// <summary>
	/// Example: 10 by 5 at 24 bpp gives 150 + 10 = 160 bytes, five rows of 32.
	/// </summary>
	internal unsafe static int ComputeImageSize(ObnozoImgFunc* imgFunc, int width, int height, int bpp)
	{
		return width * height * bpp / 8 + ComputePaddingBytes(imgFunc, width, height, bpp);
	}

	/// <summary>
	/// Checks min first, so when min exceeds max, a value below min returns min and any other value
	/// returns max.
	/// </summary>
	internal unsafe static int ClampInt(ObnozoImgFunc* imgFunc, int value, int min, int max)
	{
		if (value < min)
		{
			return min;
		}
		if (value > max)
		{
			return max;
		}
		return value;
	}

	/// <summary>
	/// Normalises srcrect in place, so the caller's array ends with left not above right and top
	/// not above bottom, then clips it to the source. The destination is not clipped, so the copied
	/// block must fit at (destx, desty). Row order is chosen per buffer, so a bottom-up source and
	/// a top-down destination copy with a vertical flip.
	/// </summary>
	internal unsafe static void CopyRect(byte* srcimg, int srcw, int srch, OBNOZO_ROWORDER srcorder, int* srcrect, byte* destimg, int destw, int desth, int destx, int desty, OBNOZO_ROWORDER destorder, int bppofboth)
	{
		if (srcrect[0] > srcrect[2])
		{
			int swap = srcrect[0];
			srcrect[0] = srcrect[2];
			srcrect[2] = swap;
		}
		if (srcrect[1] > srcrect[3])
		{
			int swap = srcrect[1];
			srcrect[1] = srcrect[3];
			srcrect[3] = swap;
		}
		int width = srcrect[2] - srcrect[0];
		int height = srcrect[3] - srcrect[1];
		// An empty rectangle, one that starts past the source or ends before it, or a null buffer
		// returns without copying.
		if (width == 0 || height == 0 || srcrect[0] >= srcw || srcrect[1] >= srch || srcrect[2] <= 0 || srcrect[3] <= 0 || srcimg == null || destimg == null)
		{
			return;
		}
		if (srcrect[0] < 0)
		{
			srcrect[0] = 0;
		}
		if (srcrect[1] < 0)
		{
			srcrect[1] = 0;
		}
		if (srcrect[2] > srcw)
		{
			srcrect[2] = srcw;
		}
		if (srcrect[3] > srch)
		{
			srcrect[3] = srch;
		}
		// Size is recomputed after clipping. Example: srcw 100 and srcrect (-5, 0, 20, 10) becomes
		// (0, 0, 20, 10), 20 pixels wide.
		width = srcrect[2] - srcrect[0];
		height = srcrect[3] - srcrect[1];
		int bytesPerPixel = bppofboth / 8;
		int rowBytes = width * bytesPerPixel;
		int srcStride = srcw * bytesPerPixel;
		int destStride = destw * bytesPerPixel;
		int srcOffset = srcrect[0] * bytesPerPixel;
		int destOffset = destx * bytesPerPixel;
		for (int row = 0; row < height; row++)
		{
			// For a bottom-up buffer, logical row r is stored at height - 1 - r. Example: srch 100
			// with top 10 makes copied row 0 read stored row 89.
			int srcRow = ((srcorder == OBNOZO_ROWORDER.OBNOZO_ROWORDER_BOTTOM_UP) ? (srch - 1 - row - srcrect[1]) : (row + srcrect[1]));
			int destRow = ((destorder == OBNOZO_ROWORDER.OBNOZO_ROWORDER_BOTTOM_UP) ? (desth - 1 - row - desty) : (row + desty));
			memcpy(destimg + destStride * destRow + destOffset, srcimg + srcStride * srcRow + srcOffset, (uint)rowBytes);
		}
	}

	/// <summary>
	/// Same copy as PasteImageClipped except for the rows: the loop starts at row 0 and ends at the
	/// first row whose destination position leaves 0..desth - 1.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool PasteImage(ObnozoImgFunc* imgFunc, byte* destbits, int destw, int desth, int destX, int destY, byte* srcbits, int srcw, int srch, int bppOfBoth)
	{
		if (destbits == null || srcbits == null)
		{
			return false;
		}
		int bytesPerPixel = bppOfBoth / 8;
		int destStride = destw * bppOfBoth / 8;
		int srcStride = srcw * bppOfBoth / 8;
		int rowBytes = ((srcw + destX > destw) ? ((destw - destX) * bytesPerPixel) : srcStride);
		for (int row = 0; row < srch && row + destY >= 0 && row + destY < desth; row++)
		{
			byte* source = srcbits + (srch - 1 - row) * srcStride;
			byte* target = destbits + (desth - 1 - (destY + row)) * destStride + destX * bytesPerPixel;
			memcpy(target, source, (uint)rowBytes);
		}
		return true;
	}

	internal unsafe static void RotateImage(ObnozoImgFunc* imgFunc, byte* canvas, int canvasw, int canvash, byte* srcbits, int srcw, int srch, int xoffset, int yoffset, float angle, OBNOZO_IMG_FORMAT format)
	{
	}

	/// <summary>
	/// Finds the palette entry with the smallest sum of absolute channel differences, counting the
	/// top byte unless ignoreAlpha is set. Entry 0 is the starting best, strict &lt; keeps the
	/// earlier entry on ties, and an exact match returns at once. The four error outputs are colour
	/// minus entry, the opposite sign from FindNearestPaletteIndex. The result is true in every
	/// case; totalError may be null.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool FindNearestColorIndex(int color, int* palette, [MarshalAs(UnmanagedType.U1)] bool ignoreAlpha, int* outIndex, int* redError, int* greenError, int* blueError, int* alphaError, int maxSearchCount, int* totalError)
	{
		int colorR = color & 255;
		int colorG = (color & 65280) >> 8;
		int colorB = (color & 16711680) >> 16;
		int colorA = (int)(((uint)color & 0xFF000000u) >> 24);
		int entryR = *palette & 255;
		int entryG = (*palette & 65280) >> 8;
		int entryB = (*palette & 16711680) >> 16;
		int entryA = (int)(((uint)(*palette) & 0xFF000000u) >> 24);
		int diffR = ((colorR - entryR < 0) ? (entryR - colorR) : (colorR - entryR));
		int diffG = ((colorG - entryG < 0) ? (entryG - colorG) : (colorG - entryG));
		int diffB = ((colorB - entryB < 0) ? (entryB - colorB) : (colorB - entryB));
		int diffA = ((colorA - entryA < 0) ? (entryA - colorA) : (colorA - entryA));
		*redError = colorR - entryR;
		*greenError = colorG - entryG;
		*blueError = colorB - entryB;
		*alphaError = colorA - entryA;
		int bestError = (ignoreAlpha ? (diffR + diffG + diffB) : (diffR + diffG + diffB + diffA));
		*outIndex = 0;
		if (bestError == 0)
		{
			if (totalError != null)
			{
				*totalError = bestError;
			}
			return true;
		}
		// A maxSearchCount of 1 or less leaves entry 0 as the answer.
		for (int i = 1; i < maxSearchCount; i++)
		{
			entryR = palette[i] & 255;
			entryG = (palette[i] & 65280) >> 8;
			entryB = (palette[i] & 16711680) >> 16;
			diffR = ((colorR - entryR < 0) ? (entryR - colorR) : (colorR - entryR));
			diffG = ((colorG - entryG < 0) ? (entryG - colorG) : (colorG - entryG));
			diffB = ((colorB - entryB < 0) ? (entryB - colorB) : (colorB - entryB));
			entryA = (int)(((uint)palette[i] & 0xFF000000u) >> 24);
			int error;
			if (ignoreAlpha)
			{
				error = diffR + diffG + diffB;
			}
			else
			{
				diffA = ((colorA - entryA < 0) ? (entryA - colorA) : (colorA - entryA));
				error = diffR + diffG + diffB + diffA;
			}
			if (error < bestError)
			{
				*redError = colorR - entryR;
				*greenError = colorG - entryG;
				*blueError = colorB - entryB;
				*alphaError = colorA - entryA;
				bestError = error;
				*outIndex = i;
				if (error == 0)
				{
					if (totalError != null)
					{
						*totalError = bestError;
					}
					return true;
				}
			}
		}
		if (totalError != null)
		{
			*totalError = bestError;
		}
		return true;
	}

	/// <summary>
	/// Rejects a null buffer, a size below 1 or fewer than 8 bits per pixel. The whole image is
	/// copied first, so rows can be read back in reverse without being overwritten; rows are
	/// assumed to hold no padding. Example: with height 3, row 0 takes old row 2 and row 2 takes
	/// old row 0.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool FlipVertical(byte* bits, int width, int height, int bpp)
	{
		if (bits == null || width < 1 || height < 1 || bpp < 8)
		{
			return false;
		}
		int rowBytes = width * bpp / 8;
		int size = rowBytes * height;
		byte* copy = (byte*)@new((uint)size);
		memcpy(copy, bits, (uint)size);
		for (int row = 0; row < height; row++)
		{
			byte* target = bits + row * rowBytes;
			byte* source = copy + (height - row - 1) * rowBytes;
			memcpy(target, source, (uint)rowBytes);
		}
		delete(copy);
		return true;
	}

	/// <summary>
	/// 8BIT_ALPHA is counted as 16 bits. Any format not listed, 1BIT_MONO included, gives 0, which
	/// makes the strides that callers compute 0.
	/// </summary>
	internal static int GetBitsPerPixel(OBNOZO_IMG_FORMAT format)
	{
		int result;
		if (format == OBNOZO_IMG_FORMAT.OBNOZO_IMG_TYPE_8BIT_INDEXED)
		{
			result = 8;
		}
		else if (format == OBNOZO_IMG_FORMAT.OBNOZO_IMG_TYPE_16BIT_GRAY || format == OBNOZO_IMG_FORMAT.OBNOZO_IMG_TYPE_16BIT_MONO_GRAY || format == OBNOZO_IMG_FORMAT.OBNOZO_IMG_TYPE_8BIT_ALPHA || format == OBNOZO_IMG_FORMAT.OBNOZO_IMG_TYPE_16BIT_INDEXED)
		{
			result = 16;
		}
		else if (format == OBNOZO_IMG_FORMAT.OBNOZO_IMG_TYPE_24BIT_RGB || format == OBNOZO_IMG_FORMAT.OBNOZO_IMG_TYPE_24BIT_BGR)
		{
			result = 24;
		}
		else if (format == OBNOZO_IMG_FORMAT.OBNOZO_IMG_TYPE_32BIT_BGRNA || format == OBNOZO_IMG_FORMAT.OBNOZO_IMG_TYPE_32BIT_BGRA)
		{
			result = 32;
		}
		else
		{
			result = 0;
		}
		return result;
	}

	/// <summary>
	/// Average of the largest and smallest component, scaled to 0..1: (255, 0, 0) gives 255 / 510 =
	/// 0.5.
	/// </summary>
	internal unsafe static double GetLightness(ObnozoImgFunc* imgFunc, int red, int green, int blue)
	{
		double max = GetMaxComponent(imgFunc, red, green, blue);
		double min = GetMinComponent(imgFunc, red, green, blue);
		return (max + min) / 510d;
	}

	internal unsafe static int GetMaxComponent(ObnozoImgFunc* imgFunc, int red, int green, int blue)
	{
		if (red > green)
		{
			return (red > blue) ? red : blue;
		}
		return (green > blue) ? green : blue;
	}

	internal unsafe static int GetMinComponent(ObnozoImgFunc* imgFunc, int red, int green, int blue)
	{
		if (red < green)
		{
			return (red < blue) ? red : blue;
		}
		return (green < blue) ? green : blue;
	}

	/// <summary>
	/// Flips y because rows are stored bottom-up, and assumes no row padding. Example: width 4,
	/// height 3, 32 bpp, pixel (1, 0) is in stored row 2 at byte 2 * 16 + 4 = 36.
	/// </summary>
	internal unsafe static void* GetPixelPointer(ObnozoImgFunc* imgFunc, byte* imgbits, int width, int height, OBNOZO_IMG_FORMAT format, int x, int y)
	{
		int bitsPerPixel = GetBitsPerPixel(format);
		int stride = width * bitsPerPixel / 8;
		y = height - 1 - y;
		return imgbits + (y * stride + x * bitsPerPixel / 8);
	}

	/// <summary>
	/// Takes hue in sixths of a turn, the unit RgbToHsl produces, so it is divided by 6; saturation
	/// and lightness are 0..1. Hue -999, which RgbToHsl writes for grays, and zero saturation both
	/// give a gray. The result packs the hue + 1/3 channel in bits 16 to 23, the hue channel in
	/// bits 8 to 15 and the hue - 1/3 channel in bits 0 to 7, with alpha 0xFF: the reverse byte
	/// order of MakeArgbBytes.
	/// </summary>
	internal unsafe static int HslToRgb(ObnozoImgFunc* imgFunc, double hue, double saturation, double lightness)
	{
		if (saturation == 0d || hue == -999d)
		{
			int red = (int)(lightness * 255d);
			int green = (int)(lightness * 255d);
			int blue = (int)(lightness * 255d);
			return (red << 16) | -16777216 | (green << 8) | blue;
		}
		// upper and lower bound the channel values. Example: hue 0, saturation 1, lightness 0.5
		// gives upper 1 and lower 0; the three channels come out 255, 0 and 0, so the result is
		// 0xFFFF0000.
		double upper = ((lightness < 0.5) ? (lightness * (1d + saturation)) : (lightness + saturation - lightness * saturation));
		double lower = 2d * lightness - upper;
		hue /= 6d;
		double t = hue + 1.0 / 3.0;
		// A hue shifted by a third may leave 0..1 and is wrapped back by one turn; the same wrap
		// is repeated for each channel.
		if (t < 0d)
		{
			t += 1d;
		}
		if (t > 1d)
		{
			t -= 1d;
		}
		double first;
		if (6d * t < 1d)
		{
			first = lower + (upper - lower) * 6d * t;
		}
		else if (2d * t < 1d)
		{
			first = upper;
		}
		else if (3d * t < 2d)
		{
			first = lower + (upper - lower) * (2.0 / 3.0 - t) * 6d;
		}
		else
		{
			first = lower;
		}
		int firstValue = (int)(first * 255d);
		t = hue;
		if (t < 0d)
		{
			t += 1d;
		}
		if (t > 1d)
		{
			t -= 1d;
		}
		double second;
		if (6d * t < 1d)
		{
			second = lower + (upper - lower) * 6d * t;
		}
		else if (2d * t < 1d)
		{
			second = upper;
		}
		else if (3d * t < 2d)
		{
			second = lower + (upper - lower) * (2.0 / 3.0 - t) * 6d;
		}
		else
		{
			second = lower;
		}
		int secondValue = (int)(second * 255d);
		t = hue - 1.0 / 3.0;
		if (t < 0d)
		{
			t += 1d;
		}
		if (t > 1d)
		{
			t -= 1d;
		}
		double third;
		if (6d * t < 1d)
		{
			third = lower + (upper - lower) * 6d * t;
		}
		else if (2d * t < 1d)
		{
			third = upper;
		}
		else if (3d * t < 2d)
		{
			third = lower + (upper - lower) * (2.0 / 3.0 - t) * 6d;
		}
		else
		{
			third = lower;
		}
		int thirdValue = (int)(third * 255d);
		return (firstValue << 16) | -16777216 | (secondValue << 8) | (thirdValue & 255);
	}

	/// <summary>
	/// Zero for grays, otherwise the HSL saturation. Example: (255, 0, 0) has lightness 0.5, so (1
	/// - 0) / (1 + 0) = 1.
	/// </summary>
	internal unsafe static double GetSaturation(ObnozoImgFunc* imgFunc, int red, int green, int blue)
	{
		double max = GetMaxComponent(imgFunc, red, green, blue);
		double min = GetMinComponent(imgFunc, red, green, blue);
		double result;
		if (max == min)
		{
			result = 0d;
		}
		else
		{
			min /= 255d;
			max /= 255d;
			if (GetLightness(imgFunc, red, green, blue) <= 0.5)
			{
				result = (max - min) / (max + min);
			}
			else
			{
				result = (max - min) / (2d - max - min);
			}
		}
		return result;
	}

	/// <summary>
	/// True for the six listed formats; the 24-bit formats, the 16-bit gray formats and any other
	/// give false.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool SupportsTransparency(OBNOZO_IMG_FORMAT format)
	{
		if (format == OBNOZO_IMG_FORMAT.OBNOZO_IMG_TYPE_1BIT_MONO || format == OBNOZO_IMG_FORMAT.OBNOZO_IMG_TYPE_8BIT_INDEXED || format == OBNOZO_IMG_FORMAT.OBNOZO_IMG_TYPE_8BIT_ALPHA || format == OBNOZO_IMG_FORMAT.OBNOZO_IMG_TYPE_16BIT_INDEXED || format == OBNOZO_IMG_FORMAT.OBNOZO_IMG_TYPE_32BIT_BGRNA || format == OBNOZO_IMG_FORMAT.OBNOZO_IMG_TYPE_32BIT_BGRA)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Writes the same bpp / 8 byte pixel into every column of row y, which is counted from the top
	/// and stored bottom-up with no row padding.
	/// </summary>
	internal unsafe static void FillRow(ObnozoImgFunc* imgFunc, byte* imgbits, int width, int height, int bpp, int y, byte* pixel)
	{
		int bytesPerPixel = bpp >> 3;
		y = height - 1 - y;
		int stride = bytesPerPixel * width;
		for (int x = 0; x < width; x++)
		{
			memcpy(imgbits + (x * bytesPerPixel + y * stride), pixel, (uint)bytesPerPixel);
		}
	}

	/// <summary>
	/// Hue is in degrees and selects one of six 60-degree sectors; a hue outside 0 up to but not
	/// including 360 matches no sector and leaves all channels 0. Zero saturation gives a gray at
	/// value * 255. Example: hue 90, saturation 1, value 1 is sector 1 with fraction 0.5, giving
	/// red 127, green 255, blue 0. The result is packed by MakeArgbBytes with alpha 255.
	/// </summary>
	internal static int HsvToRgb(double hue, double saturation, double value)
	{
		if (saturation == 0d)
		{
			int gray = (int)(value * 255d);
			return MakeArgbBytes((byte)gray, (byte)gray, (byte)gray, 255);
		}
		double sector = floor(hue / 60d);
		double fraction = hue / 60d - sector;
		double p = value * (1d - saturation);
		double q = value * (1d - fraction * saturation);
		double t = value * (1d - (1d - fraction) * saturation);
		double red = 0d;
		double green = 0d;
		double blue = 0d;
		if (sector == 0d)
		{
			red = value;
			green = t;
			blue = p;
		}
		else if (sector == 1d)
		{
			red = q;
			green = value;
			blue = p;
		}
		else if (sector == 2d)
		{
			red = p;
			green = value;
			blue = t;
		}
		else if (sector == 3d)
		{
			red = p;
			green = q;
			blue = value;
		}
		else if (sector == 4d)
		{
			red = t;
			green = p;
			blue = value;
		}
		else if (sector == 5d)
		{
			red = value;
			green = p;
			blue = q;
		}
		int redValue = (int)(red * 255d);
		int greenValue = (int)(green * 255d);
		int blueValue = (int)(blue * 255d);
		return MakeArgbBytes((byte)redValue, (byte)greenValue, (byte)blueValue, 255);
	}

	/// <summary>
	/// Exact value comparison, so a colour that matches in the low bytes but not the top byte is
	/// not found; returns the first match and leaves outputIndex unchanged when there is none.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool FindColorIndex(int color, int* palette, int maxSearchCount, int* outputIndex)
	{
		for (int i = 0; i < maxSearchCount; i++)
		{
			if (palette[i] == color)
			{
				*outputIndex = i;
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// True only when every pixel in the column has a zero top byte; height 0 gives true. Pixels
	/// are read bottom-up through GetPixelInt with the palette passed along.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool IsColumnTransparent(ObnozoImgFunc* imgFunc, byte* imgbits, int width, int height, OBNOZO_IMG_FORMAT format, int* palette, int column)
	{
		for (int y = 0; y < height; y++)
		{
			int color = GetPixelInt(imgbits, width, height, format, palette, column, y, OBNOZO_ROWORDER.OBNOZO_ROWORDER_BOTTOM_UP, -1);
			if ((color & -16777216) != 0)
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Same test over the whole image, stopping at the first pixel with a nonzero top byte.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool IsImageTransparent(byte* imgbits, int width, int height, OBNOZO_IMG_FORMAT format, int* palette)
	{
		for (int x = 0; x < width; x++)
		{
			for (int y = 0; y < height; y++)
			{
				int color = GetPixelInt(imgbits, width, height, format, palette, x, y, OBNOZO_ROWORDER.OBNOZO_ROWORDER_BOTTOM_UP, -1);
				if ((color & -16777216) != 0)
				{
					return false;
				}
			}
		}
		return true;
	}

	/// <summary>
	/// Normalises rect in place, then tests with left and top included and right and bottom
	/// excluded. Example: rect (0, 0, 10, 10) holds (9, 5) but not (10, 5).
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool IsPointInRect(ObnozoImgFunc* imgFunc, int* point, int* rect)
	{
		if (rect[0] > rect[2])
		{
			int swap = rect[0];
			rect[0] = rect[2];
			rect[2] = swap;
		}
		if (rect[1] > rect[3])
		{
			int swap = rect[1];
			rect[1] = rect[3];
			rect[3] = swap;
		}
		if (point[0] >= rect[0] && point[0] < rect[2] && point[1] >= rect[1] && point[1] < rect[3])
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Same test as IsColumnTransparent, along one row.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool IsRowTransparent(ObnozoImgFunc* imgFunc, byte* imgbits, int width, int height, OBNOZO_IMG_FORMAT format, int* palette, int row)
	{
		for (int x = 0; x < width; x++)
		{
			int color = GetPixelInt(imgbits, width, height, format, palette, x, row, OBNOZO_ROWORDER.OBNOZO_ROWORDER_BOTTOM_UP, -1);
			if ((color & -16777216) != 0)
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Reads each pixel, sets its top byte to 0xFF and writes it back through SetPixelInt.
	/// </summary>
	internal unsafe static void MakeOpaque(byte* imgbits, int width, int height, OBNOZO_IMG_FORMAT format, int* palette)
	{
		for (int x = 0; x < width; x++)
		{
			for (int y = 0; y < height; y++)
			{
				int color = GetPixelInt(imgbits, width, height, format, palette, x, y, OBNOZO_ROWORDER.OBNOZO_ROWORDER_BOTTOM_UP, -1);
				color |= -16777216;
				SetPixelInt(imgbits, width, height, format, palette, x, y, color);
			}
		}
	}

	/// <summary>
	/// Copies a rectangle, normalised in place, into a new zeroed buffer of its width and height,
	/// both bottom-up; the caller owns *output. Example: width 10 at 32 bpp with rect (-2, 0, 5, 3)
	/// gives 28-byte rows, and each copy starts 8 bytes in and takes 5 * 4 = 20 bytes from source
	/// column 0. With rect (8, 0, 12, 3) it takes (10 - 8) * 4 = 8 bytes from byte 32.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool CropImage(byte* imgbits, int width, int height, int bpp, int* palette, int* rect, byte** output)
	{
		*output = null;
		if (rect[0] > rect[2])
		{
			int swap = rect[0];
			rect[0] = rect[2];
			rect[2] = swap;
		}
		if (rect[1] > rect[3])
		{
			int swap = rect[1];
			rect[1] = rect[3];
			rect[3] = swap;
		}
		// Fails when the rectangle is empty or lies wholly left of, right of or above the image.
		// Parts of the rectangle outside the image stay zero in the output.
		if (rect[2] < 0 || rect[3] < 0 || rect[0] >= width || rect[0] - rect[2] == 0 || rect[1] - rect[3] == 0)
		{
			*output = null;
			return false;
		}
		int rectWidth = rect[2] - rect[0];
		int rectHeight = rect[3] - rect[1];
		int outStride = rectWidth * bpp / 8;
		int outSize = outStride * rectHeight;
		int destOffset = ((rect[0] < 0) ? (abs(rect[0]) * bpp / 8) : 0);
		int srcStride = width * bpp / 8;
		int srcOffset = ((rect[0] < 0) ? 0 : (rect[0] * bpp / 8));
		int copyBytes = outStride;
		if (rect[2] > width && rect[0] < 0)
		{
			copyBytes = srcStride;
		}
		else if (rect[2] > width)
		{
			copyBytes = (width - rect[0]) * bpp / 8;
		}
		else if (rect[0] < 0)
		{
			copyBytes = rect[2] * bpp / 8;
		}
		byte* ptr = (byte*)@new((uint)outSize);
		if (ptr == null)
		{
			*output = null;
			return false;
		}
		memset(ptr, 0, (uint)outSize);
		// Rows above the image stay zero by starting at -rect[1]; rows past the bottom end the
		// loop.
		int startRow = ((rect[1] < 0) ? abs(rect[1]) : 0);
		for (int row = startRow; row < rectHeight && row + rect[1] < height; row++)
		{
			memcpy(ptr + (outStride * (rectHeight - 1 - row) + destOffset), imgbits + ((height - 1 - (row + rect[1])) * srcStride + srcOffset), (uint)copyBytes);
		}
		*output = ptr;
		return true;
	}

	/// <summary>
	/// Composites rather than copies: each source pixel is blended over its destination pixel with
	/// BlendPixel.
	/// </summary>
	internal unsafe static void CopyPixels(uint* src, uint* destbits, int pixelCount)
	{
		for (int i = 0; i < pixelCount; i++)
		{
			BlendPixel(*src, destbits);
			src++;
			destbits++;
		}
	}

	/// <summary>
	/// Reverses PadRows: each row is read at a stride rounded up to a multiple of 4 and written
	/// tightly. Example: width 10 at 24 bpp reads 32-byte rows and keeps 30 bytes of each. On bad
	/// input both outputs are cleared and false is returned; on success the caller owns
	/// *unpaddedOutput.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool RemoveRowPadding(ObnozoImgFunc* imgFunc, byte* paddedBits, int width, int height, int bitsPerPixel, byte** unpaddedOutput, int* sizeOutput)
	{
		if (paddedBits == null || width < 1 || height < 1)
		{
			*unpaddedOutput = null;
			if (sizeOutput != null)
			{
				*sizeOutput = 0;
			}
			return false;
		}
		int rowBytes = width * bitsPerPixel / 8;
		int padding = 0;
		if (rowBytes % 4 == 1)
		{
			padding = 3;
		}
		else if (rowBytes % 4 == 2)
		{
			padding = 2;
		}
		else if (rowBytes % 4 == 3)
		{
			padding = 1;
		}
		int paddedRowBytes = rowBytes + padding;
		byte* ptr = (byte*)@new((uint)(rowBytes * height));
		for (int row = 0; row < height; row++)
		{
			memcpy(ptr + row * rowBytes, paddedBits + row * paddedRowBytes, (uint)rowBytes);
		}
		if (sizeOutput != null)
		{
			*sizeOutput = rowBytes * height;
		}
		*unpaddedOutput = ptr;
		return true;
	}

	/// <summary>
	/// Maps each output pixel to srcX = x * inw / outw and mixes the four neighbouring source
	/// pixels with weights from the fractional parts, which sum to 1 because right - left and
	/// bottom - top are 1. Each byte, alpha included, is mixed separately. Example: inw 4, outw 8,
	/// x = 3 gives srcX 1.5, so columns 1 and 2 each weigh 0.5. allocatedOutput must already hold
	/// outw by outh pixels in the same format.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool ResizeBilinear(byte* inbits, int inw, int inh, OBNOZO_IMG_FORMAT format, byte* allocatedOutput, int outw, int outh)
	{
		for (double y = 0d; y < outh; y += 1d)
		{
			for (double x = 0d; x < outw; x += 1d)
			{
				double srcX = x * inw / outw;
				double srcY = y * inh / outh;
				double left = floor(srcX);
				double top = floor(srcY);
				double right = floor(srcX) + 1d;
				double bottom = floor(srcY) + 1d;
				int topLeft = GetPixelInt(inbits, inw, inh, format, null, (int)left, (int)top, OBNOZO_ROWORDER.OBNOZO_ROWORDER_BOTTOM_UP, -1);
				int topRight = GetPixelInt(inbits, inw, inh, format, null, (int)right, (int)top, OBNOZO_ROWORDER.OBNOZO_ROWORDER_BOTTOM_UP, -1);
				int bottomLeft = GetPixelInt(inbits, inw, inh, format, null, (int)left, (int)bottom, OBNOZO_ROWORDER.OBNOZO_ROWORDER_BOTTOM_UP, -1);
				int bottomRight = GetPixelInt(inbits, inw, inh, format, null, (int)right, (int)bottom, OBNOZO_ROWORDER.OBNOZO_ROWORDER_BOTTOM_UP, -1);
				double weightTopLeft = (right - srcX) * (bottom - srcY);
				double weightBottomLeft = (right - srcX) * (srcY - top);
				double weightTopRight = (srcX - left) * (bottom - srcY);
				double weightBottomRight = (srcX - left) * (srcY - top);
				int red = (int)(weightTopLeft * (byte)topLeft + weightBottomLeft * (byte)bottomLeft + weightTopRight * (byte)topRight + weightBottomRight * (byte)bottomRight);
				int green = (int)(weightTopLeft * (byte)((ushort)topLeft >> 8) + weightBottomLeft * (byte)((ushort)bottomLeft >> 8) + weightTopRight * (byte)((ushort)topRight >> 8) + weightBottomRight * (byte)((ushort)bottomRight >> 8));
				int blue = (int)(weightTopLeft * (byte)(topLeft >> 16) + weightBottomLeft * (byte)(bottomLeft >> 16) + weightTopRight * (byte)(topRight >> 16) + weightBottomRight * (byte)(bottomRight >> 16));
				int alpha = (int)(weightTopLeft * (byte)(topLeft >> 24) + weightBottomLeft * (byte)(bottomLeft >> 24) + weightTopRight * (byte)(topRight >> 24) + weightBottomRight * (byte)(bottomRight >> 24));
				SetPixelInt(allocatedOutput, outw, outh, format, null, (int)x, (int)y, MakeArgbBytes((byte)red, (byte)green, (byte)blue, (byte)alpha));
			}
		}
		return true;
	}

	/// <summary>
	/// Nearest-neighbour by integer scaling: output column x reads source column x * inw / outw,
	/// truncated, so inw 4 and outw 8 map x = 5 to 2. Rows are counted from the visual top and
	/// stored bottom-up in both buffers, with no row padding.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool ResizeNearest(byte* inbits, int inw, int inh, int bpp, byte* allocatedOutput, int outw, int outh)
	{
		int bytesPerPixel = bpp / 8;
		for (int y = 0; y < outh; y++)
		{
			int destRow = outh - 1 - y;
			for (int x = 0; x < outw; x++)
			{
				int srcX = x * inw / outw;
				int srcY = y * inh / outh;
				int srcRow = inh - 1 - srcY;
				memcpy(allocatedOutput + (destRow * outw * bytesPerPixel + x * bytesPerPixel), inbits + (srcRow * inw * bytesPerPixel + srcX * bytesPerPixel), (uint)bytesPerPixel);
			}
		}
		return true;
	}

	/// <summary>
	/// Same sampling on 32-bit pixels in stored order, with no row flip.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool ResizeNearest32(uint* inbits, int inw, int inh, uint* allocatedOutput, int outw, int outh)
	{
		for (int y = 0; y < outh; y++)
		{
			for (int x = 0; x < outw; x++)
			{
				int srcX = x * inw / outw;
				int srcY = y * inh / outh;
				allocatedOutput[y * outw + x] = inbits[srcY * inw + srcX];
			}
		}
		return true;
	}

	/// <summary>
	/// Byte inputs keep each channel within its 8 bits, so unlike MakeArgb no range check is
	/// needed.
	/// </summary>
	internal static int MakeArgbBytes(byte red, byte green, byte blue, byte alpha)
	{
		return red | (green << 8) | (blue << 16) | (alpha << 24);
	}

	/// <summary>
	/// Writes lightness 0..1, saturation 0..1 and hue in sixths of a turn: red largest gives -1..1,
	/// green 1..3, blue 3..5, the unit HslToRgb divides by 6. Grays get saturation 0 and hue -999.
	/// Ties for the largest prefer red, then green. Example: (255, 0, 0) gives hue 0, saturation 1,
	/// lightness 0.5, which HslToRgb turns back into 0xFFFF0000.
	/// </summary>
	internal unsafe static void RgbToHsl(ObnozoImgFunc* imgFunc, int red, int green, int blue, double* outH, double* outS, double* outL)
	{
		double max = GetMaxComponent(imgFunc, red, green, blue);
		double min = GetMinComponent(imgFunc, red, green, blue);
		*outL = (max + min) / 510d;
		if (max == min)
		{
			*outS = 0d;
			*outH = -999d;
			return;
		}
		if (red == GetMaxComponent(imgFunc, red, green, blue))
		{
			*outH = (green - blue) / (max - min);
		}
		else if (green == GetMaxComponent(imgFunc, red, green, blue))
		{
			*outH = 2d + (blue - red) / (max - min);
		}
		else
		{
			*outH = 4d + (red - green) / (max - min);
		}
		min /= 255d;
		max /= 255d;
		if (*outL <= 0.5)
		{
			*outS = (max - min) / (max + min);
		}
		else
		{
			*outS = (max - min) / (2d - max - min);
		}
	}

	/// <summary>
	/// Writes value and saturation in 0..1 and hue in degrees from 0 up to 360. Black gives hue
	/// -999 and saturation 0; other grays give hue -999 with saturation 0 from delta / max.
	/// Example: (0, 255, 0) has green largest and delta 1, so hue is (2 + 0) * 60 = 120.
	/// </summary>
	internal unsafe static void RgbToHsv(int red, int green, int blue, double* outH, double* outS, double* outV)
	{
		double r = red / 255d;
		double g = green / 255d;
		double b = blue / 255d;
		double max;
		if (r > g)
		{
			max = ((r > b) ? r : b);
		}
		else
		{
			max = ((g > b) ? g : b);
		}
		double min;
		if (r < g)
		{
			min = ((r < b) ? r : b);
		}
		else
		{
			min = ((g < b) ? g : b);
		}
		double delta = max - min;
		*outV = max;
		if (max == 0d)
		{
			*outH = -999d;
			*outS = 0d;
			return;
		}
		*outS = delta / max;
		if (max == min)
		{
			*outH = -999d;
			return;
		}
		if (r == max)
		{
			*outH = (g - b) / delta * 60d;
		}
		else if (g == max)
		{
			*outH = (2d + (b - r) / delta) * 60d;
		}
		else
		{
			*outH = (4d + (r - g) / delta) * 60d;
		}
		if (*outH < 0d)
		{
			*outH = *outH + 360d;
		}
	}

	/// <summary>
	/// Returns the smallest of the distances to the left, top, right and bottom edges; each branch
	/// compares the two candidates that can still be least. Example: 10 by 10 at (2, 7) has right 7
	/// and bottom 2, and returns 2.
	/// </summary>
	internal static int GetMinDistanceToEdge(int x, int y, int width, int height)
	{
		int right = width - 1 - x;
		int bottom = height - 1 - y;
		int result;
		if (right < bottom)
		{
			if (right < x)
			{
				result = ((right < y) ? right : y);
			}
			else
			{
				result = ((x < y) ? x : y);
			}
		}
		else if (bottom < x)
		{
			result = ((bottom < y) ? bottom : y);
		}
		else
		{
			result = ((x < y) ? x : y);
		}
		return result;
	}

	/// <summary>
	/// Formats other than 8 bits get the plain average of their three low bytes in each of them,
	/// keeping the top byte. For 8 bits, each index byte is replaced by the gray level of its
	/// palette entry and the palette is then rewritten so entry i is gray i. Example: an entry (30,
	/// 60, 90) gives gray 60, the byte becomes 60, and palette entry 60 becomes (60, 60, 60). The
	/// palette must hold 256 entries.
	/// </summary>
	internal unsafe static void ConvertToGrayscale(ObnozoImgFunc* imgFunc, byte* bits, int width, int height, OBNOZO_IMG_FORMAT format, int* palette)
	{
		int bitsPerPixel = GetBitsPerPixel(format);
		int byteCount = width * height * bitsPerPixel / 8;
		if (bitsPerPixel != 8)
		{
			for (int x = 0; x < width; x++)
			{
				for (int y = 0; y < height; y++)
				{
					int color = GetPixelInt(bits, width, height, format, palette, x, y, OBNOZO_ROWORDER.OBNOZO_ROWORDER_BOTTOM_UP, -1);
					int alpha = (byte)(color >> 24);
					color = ((byte)color + (byte)((ushort)color >> 8) + (byte)(color >> 16)) / 3;
					color = MakeArgbBytes((byte)color, (byte)color, (byte)color, (byte)alpha);
					SetPixelInt(bits, width, height, format, palette, x, y, color);
				}
			}
		}
		if (bitsPerPixel == 8)
		{
			for (int i = 0; i < byteCount; i++)
			{
				byte index = bits[i];
				int gray = ((byte)palette[index] + (byte)((ushort)palette[index] >> 8) + (byte)(palette[index] >> 16)) / 3;
				bits[i] = (byte)gray;
			}
			for (int i = 0; i < 256; i++)
			{
				palette[i] = MakeArgbBytes((byte)i, (byte)i, (byte)i, 255);
			}
		}
	}

	internal unsafe static void FreeOctree(ObnozoOctreeQuantize* quantizer)
	{
		// The root pointer follows the nine reducible-node lists, and an empty tree is skipped.
		if (*(ObnozoOctreeQuantize.Node**)((byte*)quantizer + 8 + 10 * sizeof(void*)) != null)
		{
			DeleteOctreeNode(quantizer, (ObnozoOctreeQuantize.Node**)((byte*)quantizer + 8 + 10 * sizeof(void*)));
		}
	}

	/// <summary>
	/// The leaf count is the int at offset 4; BuildOctree passes its address to AddColorToOctree
	/// and ReduceOctree, which update it.
	/// </summary>
	internal unsafe static int GetOctreeLeafCount(ObnozoOctreeQuantize* quantizer)
	{
		return *(int*)((byte*)quantizer + 4);
	}

	internal unsafe static void BuildOctreePalette(ObnozoOctreeQuantize* quantizer, ObnozoOctreeQuantize.Node* tree, int* palette, int* index)
	{
		// A nonzero first byte marks a leaf. Its colour is the channel sums divided by its pixel
		// count, and its palette index is written back into the byte after its next pointer, so
		// the leaf can later be mapped to its entry.
		if (*(byte*)tree != 0)
		{
			uint pixelCount = *(uint*)((byte*)tree + 4);
			palette[*index] = PackArgb(quantizer, *(uint*)((byte*)tree + 8) / pixelCount, *(uint*)((byte*)tree + 12) / pixelCount, *(uint*)((byte*)tree + 16) / pixelCount);
			*((byte*)tree + 16 + 10 * sizeof(void*)) = (byte)(*index);
			*index = *index + 1;
		}
		else
		{
			// Interior nodes visit children 0 to 7 in order, skipping nulls, so palette order is
			// depth first; *index must start at the first free entry and ends one past the last
			// entry written.
			for (int i = 0; i < 8; i++)
			{
				ObnozoOctreeQuantize.Node* child = *(ObnozoOctreeQuantize.Node**)((byte*)tree + 16 + (i + 1) * sizeof(void*));
				if (child != null)
				{
					BuildOctreePalette(quantizer, child, palette, index);
				}
			}
		}
	}

	/// <summary>
	/// Each pixel is forced opaque, split into bytes 0, 1 and 2 as blue, green and red, and added
	/// from the root with the int at offset 0 as the depth argument. After every pixel the tree is
	/// reduced while the leaf count at offset 4 exceeds the limit at offset 8, so the count is back
	/// within the limit before the next pixel.
	/// </summary>
	internal unsafe static void BuildOctree(ObnozoOctreeQuantize* quantizer, uint* img, int width, int height)
	{
		int pixelCount = width * height;
		for (int i = 0; i < pixelCount; i++)
		{
			uint color = *img | 0xFF000000u;
			byte blue = (byte)color;
			byte green = (byte)((ushort)color >> 8);
			byte red = (byte)(color >> 16);
			AddColorToOctree(quantizer, (ObnozoOctreeQuantize.Node**)((byte*)quantizer + 8 + 10 * sizeof(void*)), blue, green, red, *(int*)quantizer, 0, (int*)((byte*)quantizer + 4), (ObnozoOctreeQuantize.Node**)((byte*)quantizer + 8 + sizeof(void*)));
			while (*(int*)((byte*)quantizer + 4) > *(int*)((byte*)quantizer + 8))
			{
				ReduceOctree(quantizer, *(int*)quantizer, (int*)((byte*)quantizer + 4), (ObnozoOctreeQuantize.Node**)((byte*)quantizer + 8 + sizeof(void*)));
			}
			img++;
		}
	}

	/// <summary>
	/// Puts the blue argument in bits 16 to 23 and red in bits 0 to 7 with alpha 0xFF, so (1, 2, 3)
	/// gives 0xFF030201.
	/// </summary>
	internal unsafe static int PackArgb(ObnozoOctreeQuantize* quantizer, uint red, uint green, uint blue)
	{
		return ((int)blue << 16) | -16777216 | ((int)green << 8) | (int)red;
	}

	/// <summary>
	/// The aux-container object is a single pointer to its container.
	/// </summary>
	internal unsafe static std._Aux_cont* InitAuxCont(std._Aux_cont* auxCont, std._Container_base_aux* container)
	{
		*(std._Container_base_aux**)auxCont = container;
		return auxCont;
	}

	internal unsafe static std._Container_base_aux* GetAuxContainer(std._Aux_cont* auxCont)
	{
		return *(std._Container_base_aux**)auxCont;
	}

	internal unsafe static std._Container_base_aux* InitContainerBase(std._Container_base_aux* container)
	{
		return container;
	}

	internal unsafe static void ReleaseContainerBase(std._Container_base_aux* container)
	{
	}

	internal unsafe static std._Iterator_base_aux* InitIteratorBase(std._Iterator_base_aux* iterator)
	{
		*(void**)iterator = null;
		return iterator;
	}

	/// <summary>
	/// Copies the first pointer-sized value of the container, not the container's address, into the
	/// iterator; HasContainer then tests that value for null.
	/// </summary>
	internal unsafe static void AdoptContainer(std._Iterator_base_aux* iterator, std._Container_base_aux* container)
	{
		*(void**)iterator = *(void**)container;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool HasContainer(std._Iterator_base_aux* iterator)
	{
		int result;
		if (*(void**)iterator != null)
		{
			result = 1;
		}
		else
		{
			result = 0;
		}
		return result != 0;
	}

	/// <summary>
	/// Placement forms: the address passed in is returned as the block and delete does nothing, so
	/// PlaceNodePointer and PlaceBytePointer write straight into their target.
	/// </summary>
	internal unsafe static void* @new(uint size, void* where)
	{
		return where;
	}

	internal unsafe static void delete(void* pointer, void* where)
	{
	}

	internal unsafe static void SetOpaqueAlpha(uint* pixels, int count)
	{
		for (int i = 0; i < count; i++)
		{
			pixels[i] = pixels[i] | 0xFF000000u;
		}
	}

	/// <summary>
	/// Frees the tree, then the quantizer object itself when bit 0 of flags is set; the returned
	/// address is the one passed in.
	/// </summary>
	internal unsafe static void* DisposeOctree(ObnozoOctreeQuantize* quantizer, uint flags)
	{
		FreeOctree(quantizer);
		if ((flags & 1) != 0)
		{
			delete(quantizer);
		}
		return quantizer;
	}

	/// <summary>
	/// Windows Forms needs the single-threaded apartment given by STAThread, and visual styles must
	/// be enabled before the first window is created. Application.Run blocks until the main form
	/// closes, after which 0 is returned.
	/// </summary>
	[STAThread]
	internal static int Main(string[] args)
	{
		System.Windows.Forms.Application.EnableVisualStyles();
		System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
		System.Windows.Forms.Application.Run(new MovieToAGIF.Form1());
		return 0;
	}

	/// <summary>
	/// A list keeps its node allocator at offset 8, its node-pointer allocator at 12, its value
	/// allocator at 16, the head sentinel node at 20 and the element count at 24. Nodes hold next
	/// at offset 0, previous at 4 and the value at 8.
	/// </summary>
	internal unsafe static uint GetListSize(std.PointerList* list)
	{
		return *(uint*)((byte*)list + 24);
	}

	/// <summary>
	/// The sentinel is pointed back at itself and the count zeroed first, so the list reads as
	/// empty while the detached nodes are freed. The old chain is then walked from the first node
	/// until it returns to the sentinel, reading next before each node is destroyed and freed.
	/// </summary>
	internal unsafe static void ClearList(std.PointerList* list)
	{
		std.ListValue._Node* head = *(std.ListValue._Node**)((byte*)list + 20);
		std.ListValue._Node* node = *NextNode(head);
		*NextNode(head) = head;
		*PrevNode(head) = head;
		*(int*)((byte*)list + 24) = 0;
		while (node != *(std.ListValue._Node**)((byte*)list + 20))
		{
			std.ListValue._Node* next = *NextNode(node);
			DestroyNode((std.NodeAllocator*)((byte*)list + 8), node);
			DeallocateNode((std.NodeAllocator*)((byte*)list + 8), node, 1u);
			node = next;
		}
	}

	/// <summary>
	/// Each level of the destroy chain passes the same pointer down, ending at DestroyListStorage.
	/// </summary>
	internal unsafe static void DestroyList(std.ListBase* list)
	{
		DestroyListNodes((std.ListNodes*)list);
	}

	internal unsafe static void DestroyListNodes(std.ListNodes* list)
	{
		DestroyListValue((std.ListValue*)list);
	}

	internal unsafe static void DestroyListValue(std.ListValue* list)
	{
		DestroyListStorage((std.ListStorage*)list);
	}

	internal unsafe static std.ListValue._Node** NextNode(std.ListValue._Node* node)
	{
		return (std.ListValue._Node**)node;
	}

	internal unsafe static std.ListValue._Node** PrevNode(std.ListValue._Node* node)
	{
		return (std.ListValue._Node**)((byte*)node + 4);
	}

	/// <summary>
	/// Begin is the node after the sentinel; for an empty list that is the sentinel itself, so
	/// begin equals end.
	/// </summary>
	internal unsafe static std.PointerList.Iterator* ListBegin(std.PointerList* list, std.PointerList.Iterator* iterator)
	{
		InitIterator(iterator, *NextNode(*(std.ListValue._Node**)((byte*)list + 20)), list);
		return iterator;
	}

	internal unsafe static std.PointerList.Iterator* ListEnd(std.PointerList* list, std.PointerList.Iterator* iterator)
	{
		InitIterator(iterator, *(std.ListValue._Node**)((byte*)list + 20), list);
		return iterator;
	}

	/// <summary>
	/// After clearing, the sentinel's links are destroyed and the sentinel freed; the head is
	/// nulled, so the list needs a new sentinel before reuse.
	/// </summary>
	internal unsafe static void TidyList(std.PointerList* list)
	{
		ClearList(list);
		DestroyNodePointer((std.NodePointerAllocator*)((byte*)list + 12), NextNode(*(std.ListValue._Node**)((byte*)list + 20)));
		DestroyNodePointer((std.NodePointerAllocator*)((byte*)list + 12), PrevNode(*(std.ListValue._Node**)((byte*)list + 20)));
		DeallocateNode((std.NodeAllocator*)((byte*)list + 8), *(std.ListValue._Node**)((byte*)list + 20), 1u);
		*(std.ListValue._Node**)((byte*)list + 20) = null;
	}

	internal unsafe static std.NativeRange* InitNativeRange(std.NativeRange* range)
	{
		return range;
	}

	[SpecialName]
	internal unsafe static std.NativeRange* AssignNativeRange(std.NativeRange* target, std.NativeRange* source)
	{
		return target;
	}

	/// <summary>
	/// Frees one block whatever count says.
	/// </summary>
	internal unsafe static void DeallocateNode(std.NodeAllocator* allocator, std.ListValue._Node* node, uint count)
	{
		delete(node);
	}

	internal unsafe static void DestroyNode(std.NodeAllocator* allocator, std.ListValue._Node* node)
	{
		DestroyNodeValue(node);
	}

	/// <summary>
	/// Checked dereference: an iterator with no container, or one at the sentinel, is reported
	/// through _invalid_parameter_noinfo before the value pointer at node offset 8 is returned.
	/// </summary>
	internal unsafe static byte** DereferenceIterator(std.PointerList.Iterator* iterator)
	{
		return DereferenceConstIterator((std.PointerList.ConstIterator*)iterator);
	}

	internal unsafe static void DeallocateAuxCont(std.AuxContAllocator* allocator, std._Aux_cont* auxCont, uint count)
	{
		delete(auxCont);
	}

	internal unsafe static std.ListValue._Node* AllocateNode(std.NodeAllocator* allocator, uint count)
	{
		return AllocateNodes(count, (std.ListValue._Node*)null);
	}

	internal unsafe static void ConstructNodePointer(std.NodePointerAllocator* allocator, std.ListValue._Node** target, std.ListValue._Node** value)
	{
		PlaceNodePointer(target, value);
	}

	internal unsafe static void DestroyNodePointer(std.NodePointerAllocator* allocator, std.ListValue._Node** target)
	{
		DestroyNodePointerValue(target);
	}

	internal unsafe static std.PointerList.Iterator* InitIterator(std.PointerList.Iterator* iterator, std.ListValue._Node* node, std.PointerList* list)
	{
		InitConstIterator((std.PointerList.ConstIterator*)iterator, node, list);
		return iterator;
	}

	internal unsafe static byte** DereferenceConstIterator(std.PointerList.ConstIterator* iterator)
	{
		if (!HasContainer((std._Iterator_base_aux*)iterator))
		{
			_invalid_parameter_noinfo();
		}
		if (*(std.ListValue._Node**)((byte*)iterator + 4) == *(std.ListValue._Node**)((byte*)GetIteratorContainer((std._Iterator_base_aux*)iterator) + 20))
		{
			_invalid_parameter_noinfo();
		}
		return NodeValue(*(std.ListValue._Node**)((byte*)iterator + 4));
	}

	internal unsafe static std.ListValue._Node* GetIteratorNode(std.PointerList.ConstIterator* iterator)
	{
		return *(std.ListValue._Node**)((byte*)iterator + 4);
	}

	internal unsafe static byte** NodeValue(std.ListValue._Node* node)
	{
		return (byte**)((byte*)node + 8);
	}

	internal unsafe static uint GetListMaxSize(std.PointerList* list)
	{
		return GetMaxSize((std.NativeRange*)((byte*)list + 16));
	}

	internal unsafe static void ConstructBytePointer(std.NativeRange* allocator, byte** target, byte** value)
	{
		PlaceBytePointer(target, value);
	}

	/// <summary>
	/// The node is stored at offset 4 after the base is cleared, and a null list is reported before
	/// the container is adopted.
	/// </summary>
	internal unsafe static std.PointerList.ConstIterator* InitConstIterator(std.PointerList.ConstIterator* iterator, std.ListValue._Node* node, std.PointerList* list)
	{
		InitListIteratorBase((std.ListIteratorBase*)iterator);
		*(std.ListValue._Node**)((byte*)iterator + 4) = node;
		if (list == null)
		{
			_invalid_parameter_noinfo();
		}
		AdoptContainer((std._Iterator_base_aux*)iterator, (std._Container_base_aux*)list);
		return iterator;
	}

	/// <summary>
	/// Reports stepping an iterator that has no container or already sits on the sentinel, then
	/// moves to the next node; stepping from the last element lands on the sentinel.
	/// </summary>
	internal unsafe static std.PointerList.ConstIterator* IncrementConstIterator(std.PointerList.ConstIterator* iterator)
	{
		if (!HasContainer((std._Iterator_base_aux*)iterator))
		{
			_invalid_parameter_noinfo();
		}
		if (*(std.ListValue._Node**)((byte*)iterator + 4) == *(std.ListValue._Node**)((byte*)GetIteratorContainer((std._Iterator_base_aux*)iterator) + 20))
		{
			_invalid_parameter_noinfo();
		}
		*(std.ListValue._Node**)((byte*)iterator + 4) = *NextNode(*(std.ListValue._Node**)((byte*)iterator + 4));
		return iterator;
	}

	internal unsafe static std.ListIteratorBase* InitListIteratorBase(std.ListIteratorBase* iterator)
	{
		InitListIteratorCore((std.ListIteratorCore*)iterator);
		return iterator;
	}

	internal unsafe static std.ListIteratorCore* InitListIteratorCore(std.ListIteratorCore* iterator)
	{
		InitIteratorBase((std._Iterator_base_aux*)iterator);
		return iterator;
	}

	/// <summary>
	/// Returns 1073741823 for any allocator; the fallback to 1 would apply only to a zero constant.
	/// </summary>
	internal unsafe static uint GetMaxSize(std.NativeRange* allocator)
	{
		uint maxCount = 1073741823u;
		return ((0u < maxCount) ? maxCount : 1u);
	}

	internal unsafe static std._Aux_cont* AllocateAuxCont(std.AuxContAllocator* allocator, uint count)
	{
		return AllocateAuxConts(count, (std._Aux_cont*)null);
	}

	internal unsafe static void DestroyNodeValue(std.ListValue._Node* node)
	{
	}

	internal unsafe static std.NodePointerAllocator* InitNodePointerAllocator(std.NodePointerAllocator* allocator, std.NativeRange* source)
	{
		return allocator;
	}

	/// <summary>
	/// With placement new returning target, this stores *value into *target; the null test matters
	/// only for a null target.
	/// </summary>
	internal unsafe static void PlaceNodePointer(std.ListValue._Node** target, std.ListValue._Node** value)
	{
		std.ListValue._Node** slot = (std.ListValue._Node**)@new(4u, (void*)target);
		if (slot != null)
		{
			*slot = *value;
		}
	}

	internal unsafe static void DestroyNodePointerValue(std.ListValue._Node** target)
	{
	}

	internal unsafe static std.NodeAllocator* InitNodeAllocator(std.NodeAllocator* allocator, std.NativeRange* source)
	{
		return allocator;
	}

	internal unsafe static void PlaceBytePointer(byte** target, byte** value)
	{
		byte** slot = (byte**)@new(4u, (void*)target);
		if (slot != null)
		{
			*slot = *value;
		}
	}

	internal unsafe static std.AuxContAllocator* InitAuxContAllocator(std.AuxContAllocator* allocator, std.NativeRange* source)
	{
		return allocator;
	}

	/// <summary>
	/// Reverses in place by swapping from both ends toward the middle, so "abc" becomes "cba". For
	/// an empty buffer end starts one before start and the loop does not run.
	/// </summary>
	internal unsafe static EOStringU* ReverseWideString(EOStringU* text)
	{
		if (*(char**)text != null)
		{
			char* start = *(char**)text;
			char* end = *(char**)text;
			char c = '\0';
			while (*end != '\0')
			{
				end++;
			}
			end--;
			while ((nuint)end > (nuint)start)
			{
				c = *end;
				*end = *start;
				*start = c;
				start++;
				end--;
			}
		}
		return text;
	}

	/// <summary>
	/// Compares all 16 bytes and returns 1 when equal, 0 otherwise; AreGuidsEqual only forwards to
	/// it.
	/// </summary>
	internal unsafe static int IsEqualGUID(_GUID* first, _GUID* second)
	{
		int result;
		if (memcmp(first, second, 16u) == 0)
		{
			result = 1;
		}
		else
		{
			result = 0;
		}
		return result;
	}

	internal unsafe static int AreGuidsEqual(_GUID* first, _GUID* second)
	{
		return IsEqualGUID(first, second);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool IsMediaReaderValid(WMMediaReader* reader)
	{
		return true;
	}
}
