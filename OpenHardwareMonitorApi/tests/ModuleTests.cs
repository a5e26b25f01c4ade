/*
 * Drives Module1's start and exit machinery directly through its internal statics. The exit lists
 * are grown by _atexit_helper through pinned begin, end and size fields, and they are run by
 * _exit_callback or OnDomainUnload. The init counter and the lock handle are released and then
 * re-acquired, and the load-error and unload paths are forced by swapping out state. Tests that
 * run or break this state call Restart or _initatexit_m afterwards, so later tests find a started
 * module with live lists; the Ran list records callbacks in the order they run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;

// Module1's start, exit lists, load errors and unload handlers, and the marshalling helpers. The
// module started when this assembly first used it; a test that runs its exit lists makes them anew.
// The exit lists count their entries in 4-byte slots.
public unsafe class ModuleTests
{
  static readonly List<int> Ran = new List<int>();
  static void First() { Ran.Add(1); }
  static void Second() { Ran.Add(2); }
  static void Throwing() { throw new InvalidOperationException("cleanup failed"); }

  /// <summary>
  /// The fixed statements pin the static fields so _atexit_helper can write the list's new begin,
  /// end and size through pointers; a result of 0 means the callback was stored.
  /// </summary>
  static void AddDomainExit(delegate*<void> callback)
  {
    fixed (uint* size = &Module1.__exit_list_size_app_domain)
    fixed (void*** end = &Module1.__onexitend_app_domain)
    fixed (void*** begin = &Module1.__onexitbegin_app_domain)
      Assert.Equal(0, Module1._atexit_helper(callback, size, end, begin));
  }

  /// <summary>
  /// Undoes an exit by clearing the running flag, counting one active domain and rebuilding both
  /// exit lists through StartDefaultDomain, which also sets DefaultDomainStarted.
  /// </summary>
  static void Restart()
  {
    Module1.ResetExitRunning();
    Module1.ActiveDomainCount = 1;
    Module1.StartDefaultDomain();
  }

  sealed class Disposable : IDisposable
  {
    readonly List<string> log;
    readonly string name;
    public Disposable(List<string> log, string name) { this.log = log; this.name = name; }
    public void Dispose() { log.Add(name); }
  }

  [Fact]
  public void TheModuleStartsWithItsExitListsAndItsUnloadHandler()
  {
    Assert.True(Module1.IsStartupComplete());
    Assert.Equal(1, Module1.ExitRegistered);
    Assert.True(Module1.__onexitbegin_m != null && Module1.__onexitbegin_app_domain != null);
    Assert.Contains(CrtImplementationDetails.ModuleUninitializer._ModuleUninitializer.Cast<EventHandler>(), h => h.Method.Name == "OnDomainUnload");
  }

  [Fact]
  public void AFailingStageRaisesAModuleLoadErrorWithThatStagesMessage()
  {
    CrtImplementationDetails.ModuleUninitializer uninitializer = CrtImplementationDetails.ModuleUninitializer._ModuleUninitializer;
    // With the uninitializer singleton set to null, the unload registration stage hits a null
    // reference, so the start fails at that stage.
    CrtImplementationDetails.ModuleUninitializer._ModuleUninitializer = null;
    CrtImplementationDetails.LanguageSupport blob;
    CrtImplementationDetails.LanguageSupport* slot = Module1.AllocateHandleSlot(&blob);
    try
    {
      var error = Assert.Throws<CrtImplementationDetails.ModuleLoadException>(() => Module1.InitializeLanguageSupport(slot));
      Assert.Equal("The C++ module failed to load during registration for the unload events.\n", error.Message);
      Assert.IsType<NullReferenceException>(error.InnerException);
    }
    finally
    {
      // The singleton is restored in finally, along with Restart, so a failed assertion still
      // leaves the module usable by later tests.
      CrtImplementationDetails.ModuleUninitializer._ModuleUninitializer = uninitializer;
      Module1.FreeHandleSlot(slot);
      Restart();
    }
  }

  [Fact]
  [Trait("Pointers", "32-bit")]
  public void TheExitListStoresCallbacksGrowsPastThirtyTwoAndRunsLastToFirstOnce()
  {
    Ran.Clear();
    fixed (uint* size = &Module1.__exit_list_size)
    fixed (void*** end = &Module1.__onexitend_m)
    fixed (void*** begin = &Module1.__onexitbegin_m)
    {
      // A null callback is refused with -1 and is not stored.
      Assert.Equal(-1, Module1._atexit_helper(null, size, end, begin));
      Assert.Equal(0, Module1._atexit_helper(&First, size, end, begin));
      for (int i = 0; i < 32; i++)
        Assert.Equal(0, Module1._atexit_helper(&Second, size, end, begin));
      // After 33 entries, the list's capacity has grown to 64 slots.
      Assert.Equal(64U, *size);
    }
    Module1._exit_callback();
    // RunExitList nulls begin and end before running, so this second call finds no list and runs
    // nothing; the expected order is the 32 calls to Second, then First.
    Module1._exit_callback();
    Assert.Equal(Enumerable.Repeat(2, 32).Concat(new[] { 1 }), Ran);
    // Rebuilds the process exit list that the callback freed.
    Module1._initatexit_m();
  }

  [Fact]
  public void TheLockHandleIsFreedWhenTheInitCounterDropsToZero()
  {
    int count = Module1.InitCounter;
    // Releases the counter down to one remaining count, because the lock handle must survive until
    // the last release.
    for (int i = 1; i < count; i++)
      Module1.ReleaseInitCounter();
    Assert.True(Module1.HasManagedHandle());
    Module1.ReleaseInitCounter();
    Assert.False(Module1.HasManagedHandle());
    // Re-acquires the same number of counts so the counter ends where the test found it.
    for (int i = 0; i < count; i++)
      Module1.AcquireInitCounter();
  }

  [Fact]
  [Trait("Pointers", "32-bit")]
  public void DomainUnloadRunsTheDomainThenTheProcessExitListOnce()
  {
    Ran.Clear();
    AddDomainExit(&First);
    fixed (uint* size = &Module1.__exit_list_size)
    fixed (void*** end = &Module1.__onexitend_m)
    fixed (void*** begin = &Module1.__onexitbegin_m)
      Module1._atexit_helper(&Second, size, end, begin);
    // The domain list runs before the process list (1, then 2), and the second unload runs neither
    // list again.
    Module1.OnDomainUnload(null, EventArgs.Empty);
    Module1.OnDomainUnload(null, EventArgs.Empty);
    Assert.Equal(new[] { 1, 2 }, Ran);
    Assert.False(Module1.DefaultDomainStarted);
    Restart();
  }

  [Fact]
  [Trait("Pointers", "32-bit")]
  public void ACleanupFailureAfterALoadFailureKeepsBothExceptions()
  {
    AddDomainExit(&Throwing);
    var primary = new InvalidOperationException("load failed");
    // Throwing in the domain exit list makes cleanup fail while a load failure is being handled;
    // the result keeps the load failure as InnerException and the cleanup failure as
    // NestedException.
    var error = Assert.Throws<CrtImplementationDetails.ModuleLoadExceptionHandlerException>(() => Module1.HandleUnloadException(null, primary));
    // Restart comes before the asserts so the lists are rebuilt even if an assert fails.
    Restart();
    Assert.Same(primary, error.InnerException);
    Assert.Contains("load failed", error.ToString());
    Assert.Contains("cleanup failed", error.ToString());
    var stream = new MemoryStream();
    // The BinaryFormatter round trip shows that the nested exception is serialized along with the
    // rest.
    new BinaryFormatter().Serialize(stream, error);
    stream.Position = 0;
    var copy = (CrtImplementationDetails.ModuleLoadExceptionHandlerException)new BinaryFormatter().Deserialize(stream);
    Assert.Equal("cleanup failed", copy.NestedException.Message);
  }

  [Fact]
  public void TheUninitializerRunsItsHandlersLastAddedFirst()
  {
    var order = new List<int>();
    CrtImplementationDetails.ModuleUninitializer uninitializer = CrtImplementationDetails.ModuleUninitializer._ModuleUninitializer;
    uninitializer.AddHandler((source, e) => order.Add(1));
    uninitializer.AddHandler((source, e) => order.Add(2));
    // SingletonDomainUnload is private, so it is invoked by reflection in place of a real domain
    // unload; the two handlers added last must run first.
    typeof(CrtImplementationDetails.ModuleUninitializer).GetMethod("SingletonDomainUnload", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(uninitializer, new object[] { null, EventArgs.Empty });
    Restart();
    Assert.Equal(new[] { 2, 1 }, order.Take(2));
  }

  [Fact]
  public void MarshalContextDisposesItsEntriesInOrderAndTheMarshalerCopiesTheString()
  {
    var log = new List<string>();
    var context = new msclr.interop.marshal_context();
    // The string entry is not IDisposable and is skipped, so the two Disposables log in list
    // order.
    context._clean_up_list.AddLast(new Disposable(log, "first"));
    context._clean_up_list.AddLast("not disposable");
    context._clean_up_list.AddLast(new Disposable(log, "second"));
    context.Dispose();
    Assert.Equal(new[] { "first", "second" }, log);
    char* text;
    // text points at the native copy only while the marshaler lives, so it is read inside the
    // using block.
    using (new msclr.interop.UnicodeStringMarshaler(&text, "héllo"))
      Assert.Equal("héllo", new string(text));
  }
}
