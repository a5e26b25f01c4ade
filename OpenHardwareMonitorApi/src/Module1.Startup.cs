using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// Module1's start and exit: the staged start that InitializeLanguageSupport runs, the lock
/// object's handle, and the process and domain exit lists.
/// </summary>
internal partial class Module1
{
	/// <summary>
	/// The module's start: InitializeLanguageSupport runs with a handle slot for the load error's
	/// message, which is freed afterwards.
	/// </summary>
	[ModuleInitializer]
	internal static unsafe void StartModule()
	{
		CrtImplementationDetails.LanguageSupport blob;
		AllocateHandleSlot(&blob);
		try
		{
			InitializeLanguageSupport(&blob);
		}
		finally
		{
			FreeHandleSlot(&blob);
		}
	}

	internal static unsafe void StoreManagedHandle(object value)
	{
		ManagedStateHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
	}

	internal static unsafe object GetLockObject()
	{
		return ManagedStateHandle == null ? null : GCHandle.FromIntPtr(new IntPtr(ManagedStateHandle)).Target;
	}

	internal static unsafe void FreeManagedHandle()
	{
		if (ManagedStateHandle != null)
		{
			GCHandle.FromIntPtr(new IntPtr(ManagedStateHandle)).Free();
			ManagedStateHandle = null;
		}
	}

	internal static bool IsDefaultDomain()
	{
		return AppDomain.CurrentDomain.IsDefaultAppDomain();
	}

	internal static bool IsNonDefaultDomain()
	{
		return !AppDomain.CurrentDomain.IsDefaultAppDomain();
	}

	/// <summary>
	/// The staged start: the default-domain stage, then the unload registration; each stage names
	/// itself in the handle first, so a failure is reported with its stage.
	/// </summary>
	internal static unsafe void RunStartupStages(CrtImplementationDetails.LanguageSupport* blob)
	{
		InitializeDefaultAppDomain(blob);
		InitializeUninitializer(blob);
		ExitRegistered = 1;
		StartupComplete = true;
	}

	internal static void StartDefaultDomain()
	{
		_initatexit_m();
		_initatexit_app_domain();
		DefaultDomainStarted = true;
	}

	internal static unsafe void CleanupAfterLastDomain()
	{
		RunExitCallbackAndCleanup(null);
	}

	internal static unsafe void _app_exit_callback()
	{
		RunExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain);
	}

	internal static unsafe void _exit_callback()
	{
		RunExitList(ref __onexitbegin_m, ref __onexitend_m);
	}

	/// <summary>
	/// Runs the list from its last entry to its first, frees it and releases the init counter. A
	/// list that was never made, or has run already, is left alone.
	/// </summary>
	internal static unsafe void RunExitList(ref void** begin_e, ref void** end_e)
	{
		if (begin_e == null)
		{
			return;
		}
		void** begin = (void**)DecodePointer(begin_e);
		void** entry = (void**)DecodePointer(end_e);
		begin_e = null;
		end_e = null;
		try
		{
			while (entry > begin)
			{
				entry--;
				((delegate*<void>)*entry)();
			}
		}
		finally
		{
			Marshal.FreeHGlobal(new IntPtr(begin));
			ReleaseInitCounter();
		}
	}

	// The process exit list, encoded, and its capacity in entries.
	[FixedAddressValueType]
	internal static unsafe void** __onexitbegin_m;

	[FixedAddressValueType]
	internal static unsafe void** __onexitend_m;

	[FixedAddressValueType]
	internal static uint __exit_list_size;

	// Per-process start done.
	[FixedAddressValueType]
	internal static bool DefaultDomainStarted;

	// The module's start is complete.
	[FixedAddressValueType]
	internal static bool StartupComplete;

	// The native runtime was started from here and is to be stopped with _cexit.
	[FixedAddressValueType]
	internal static bool NativeRuntimeOwned;

	// Native start done.
	[FixedAddressValueType]
	internal static bool NativeStartupDone;

	// Domains that have started the module and not yet unloaded it.
	[FixedAddressValueType]
	internal static int ActiveDomainCount;

	// No DllMain call is under way.
	[FixedAddressValueType]
	internal static uint __scrt_native_dllmain_reason = uint.MaxValue;

	[FixedAddressValueType]
	internal static __scrt_native_startup_state __scrt_current_native_startup_state;
}

namespace System.Runtime.CompilerServices
{
	// net48 lacks the attribute; the compiler recognizes it by name.
	[AttributeUsage(AttributeTargets.Method, Inherited = false)]
	internal sealed class ModuleInitializerAttribute : Attribute { }
}
