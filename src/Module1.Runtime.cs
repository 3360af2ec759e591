/*
 * Module-wide native state lives here as static fields pinned at fixed addresses, beside extern
 * entry points whose pointer parameters and results use the empty structs declared after the
 * class. Only AllocateMemory names a native library, binding to malloc in msvcrt.dll; the other
 * externs carry no DllImport.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using CrtImplementationDetails;

// The C runtime's start-up, exit, locale and std::list members that Module1's runtime code names,
// and the allocation function that Form1 calls. Nothing in the C# program runs that start-up code,
// so its members are declared as the runtime's other members are, without bodies.
internal partial class Module1
{
	/// <summary>
	/// FixedAddressValueType keeps the static value at one address for as long as it lives, so a
	/// native pointer to it stays valid; every field declared in this part of the class carries it.
	/// </summary>
	[FixedAddressValueType]
	internal static uint __native_dllmain_reason;

	[FixedAddressValueType]
	internal static uint __native_vcclrit_reason;

	[FixedAddressValueType]
	internal static bool perProcessInitialized;

	[FixedAddressValueType]
	internal static bool nativeInitialized;

	[FixedAddressValueType]
	internal static bool nativeInitializedFromCctor;

	/// <summary>
	/// Holds one of the three __enative_startup_state values, which run 0 to 2 in declared order;
	/// as a static its default is __uninitialized.
	/// </summary>
	[FixedAddressValueType]
	internal static __enative_startup_state __native_startup_state;

	[FixedAddressValueType]
	internal static bool appDomainUnloading;

	[FixedAddressValueType]
	internal static int domainCount;

	[FixedAddressValueType]
	internal unsafe static std._Fac_node* facetList;

	/// <summary>
	/// Each of these two fields points to a value of type delegate*&lt;void&gt;, the parameterless
	/// static function pointer that _atexit_m_appdomain takes.
	/// </summary>
	[FixedAddressValueType]
	internal unsafe static delegate*<void>* onExitBegin;

	[FixedAddressValueType]
	internal unsafe static delegate*<void>* onExitEnd;

	[FixedAddressValueType]
	internal static uint exitListSize;

	/// <summary>
	/// Calls malloc with the cdecl convention: the block is uninitialized native memory outside the
	/// garbage collector and comes back null when it cannot be allocated; SetLastError makes the
	/// marshaller save the thread's last error on return.
	/// </summary>
	[DllImport("msvcrt.dll", EntryPoint = "malloc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* AllocateMemory(uint size);

	/// <summary>
	/// PreserveSig keeps the return value as declared rather than treating it as an HRESULT, and
	/// SuppressUnmanagedCodeSecurity skips the permission stack walk on each call; every extern
	/// after this one has both.
	/// </summary>
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern bool HasPerProcessInit();

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern bool HasNativeInit();

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void InitializeDefaultDomain();

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void UninitializeDefaultDomain();

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void InitializeModule(LanguageSupport* support);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void _app_exit_callback();

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void _exit_callback();

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int _atexit_m_appdomain(delegate*<void> function);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void DestroyFacetNode(std._Fac_node* node);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern object GetLockTarget();

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void AllocateStoredObjectHandle(object value);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void ReleaseStoredObject();

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void DestroyListStorage(std.ListStorage* list);

	/// <summary>
	/// AllocateNodes and AllocateAuxConts each take an element count and a hint of the same pointer
	/// type as their result.
	/// </summary>
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern std.ListValue._Node* AllocateNodes(uint count, std.ListValue._Node* hint);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern std._Aux_cont* AllocateAuxConts(uint count, std._Aux_cont* hint);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern std._Container_base_aux* GetIteratorContainer(std._Iterator_base_aux* iterator);
}

internal enum __enative_startup_state
{
	__uninitialized,
	__initializing,
	__initialized
}

internal struct _iobuf
{
}

internal struct _EXCEPTION_POINTERS
{
}

internal struct _s__ThrowInfo
{
}

/// <summary>
/// Size = 16 matches System.Guid, so a _GUID* can be read as a Guid*, as CoCreateInstance and
/// QueryInterface do.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _GUID
{
}

namespace CrtImplementationDetails
{
	internal class ThisModule
	{
	}

	internal struct LanguageSupport
	{
	}

	internal struct NativeHandle
	{
	}

	internal class Progress
	{
		/// <summary>
		/// The states take 0 to 2 in declared order, so a field of this type defaults to
		/// NotStarted.
		/// </summary>
		internal enum State
		{
			NotStarted,
			Started,
			Finished
		}
	}
}

namespace std
{
	internal class locale
	{
		internal struct facet
		{
		}
	}

	internal struct NativeString
	{
	}

	internal struct exception
	{
	}

	internal struct logic_error
	{
	}

	internal struct runtime_error
	{
	}

	internal struct _Fac_node
	{
	}

	internal struct _Container_base_aux
	{
	}

	internal struct MemoryRange
	{
	}

	internal struct _Aux_cont
	{
	}

	internal struct _Iterator_base_aux
	{
	}

	internal struct PointerList
	{
		internal struct Iterator
		{
		}

		internal struct ConstIterator
		{
		}
	}

	internal struct ListValue
	{
		internal struct _Node
		{
		}
	}

	internal struct ListBase
	{
	}

	internal struct ListNodes
	{
	}

	internal struct ListStorage
	{
	}

	internal struct NodeAllocator
	{
	}

	internal struct NodePointerAllocator
	{
	}

	internal struct NativeRange
	{
	}

	internal struct AuxContAllocator
	{
	}

	internal struct ListIteratorBase
	{
	}

	internal struct ListIteratorCore
	{
	}
}
