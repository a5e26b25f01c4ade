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
		b.LanguageSupport blob;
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

	internal static unsafe void mf(object value)
	{
		ManagedStateHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
	}

	internal static unsafe object mg()
	{
		return ManagedStateHandle == null ? null : GCHandle.FromIntPtr(new IntPtr(ManagedStateHandle)).Target;
	}

	internal static unsafe void mh()
	{
		if (ManagedStateHandle != null)
		{
			GCHandle.FromIntPtr(new IntPtr(ManagedStateHandle)).Free();
			ManagedStateHandle = null;
		}
	}

	internal static bool my()
	{
		return AppDomain.CurrentDomain.IsDefaultAppDomain();
	}

	internal static bool mz()
	{
		return !AppDomain.CurrentDomain.IsDefaultAppDomain();
	}

	/// <summary>
	/// The staged start: the default-domain stage, then the unload registration; each stage names
	/// itself in the handle first, so a failure is reported with its stage.
	/// </summary>
	internal static unsafe void nq(b.LanguageSupport* blob)
	{
		FailOnAppDomainInit(blob);
		FailOnUnloadRegistration(blob);
		ExitRegistered = 1;
		et = true;
	}

	internal static void nc()
	{
		_initatexit_m();
		_initatexit_app_domain();
		ev = true;
	}

	internal static unsafe void nt()
	{
		RunExitCallbackAndCleanup(null);
	}

	internal static unsafe void _app_exit_callback()
	{
		RunExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain);
	}

	internal static unsafe void _exit_callback()
	{
		RunExitList(ref ek, ref eo);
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
	internal static unsafe void** ek;

	[FixedAddressValueType]
	internal static unsafe void** eo;

	[FixedAddressValueType]
	internal static uint el;

	// Per-process start done.
	[FixedAddressValueType]
	internal static bool ev;

	// The module's start is complete.
	[FixedAddressValueType]
	internal static bool et;

	// The native runtime was started from here and is to be stopped with _cexit.
	[FixedAddressValueType]
	internal static bool ez;

	// Native start done.
	[FixedAddressValueType]
	internal static bool fc;

	// Domains that have started the module and not yet unloaded it.
	[FixedAddressValueType]
	internal static int ew;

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
