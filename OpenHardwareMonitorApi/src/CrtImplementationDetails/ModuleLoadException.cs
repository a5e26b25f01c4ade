/*
 * Provides the exception types used when a C++ module fails to load, and a stack of handlers that
 * run when the application domain unloads or the process exits.
 * ModuleLoadExceptionHandlerException adds a second, nested exception to the primary one. It keeps
 * that nested exception across serialization and prints both exceptions in ToString.
 * ModuleUninitializer is a single instance built by its static constructor, which hooks one
 * handler to DomainUnload and ProcessExit. AddHandler pushes handlers under a shared lock, and at
 * unload they run under that same lock.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Serialization;
using System.Security;
using System.Threading;

namespace CrtImplementationDetails
{
  [Serializable]
  internal class ModuleLoadException : Exception
  {
    public const string Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";
    protected ModuleLoadException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    public ModuleLoadException(string message, Exception innerException) : base(message, innerException) { }
    public ModuleLoadException(string message) : base(message) { }
  }

  [Serializable]
  internal class ModuleLoadExceptionHandlerException : ModuleLoadException
  {

    /// <summary>
    /// Placeholders: {0} is the runtime type, {1} the message, {2} the primary (inner) exception
    /// text and {3} the nested exception text, each block wrapped in start and end markers.
    /// </summary>
    const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";
    Exception nestedException;
    protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
      // Reads back the entry that GetObjectData writes under the same "NestedException" key, so
      // the two keys must stay identical.
      NestedException = (Exception)info.GetValue("NestedException", typeof(Exception));

      GC.KeepAlive(this);
    }
    public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException) : base(message, innerException)
    {
      NestedException = nestedException;
    }
    public Exception NestedException
    {
      get
      {
        return nestedException;
      }
      set
      {
        nestedException = value;
      }
    }
    public override string ToString()
    {
      string innerText, nestedText;
      // A missing inner or nested exception becomes an empty string, so ToString never throws
      // here. For example, with no nested exception, the nested block prints as an empty line
      // between its markers.
      if (InnerException != null)
      {
        innerText = InnerException.ToString();
      }
      else
      {
        innerText = string.Empty;
      }
      if (NestedException != null)
      {
        nestedText = NestedException.ToString();
      }
      else
      {
        nestedText = string.Empty;
      }
      // A null Message is also replaced by an empty string before formatting.
      object[] args = new object[]
      {
        GetType(),
        Message != null ? Message : string.Empty,
        innerText != null ? innerText : string.Empty,
        nestedText != null ? nestedText : string.Empty
      };
      string result = string.Format(formatString, args);
      GC.KeepAlive(this);
      return result;
    }

    [SecurityCritical]
    public override void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      base.GetObjectData(info, context);
      // Stores the nested exception with declared type Exception after the base data, so the
      // serialization constructor can restore it.
      info.AddValue("NestedException", NestedException, typeof(Exception));
      GC.KeepAlive(this);
    }
  };

  internal class ModuleUninitializer : Stack
  {
    /// <summary>
    /// Shared by AddHandler and SingletonDomainUnload, so pushing a handler and running the stack
    /// never overlap.
    /// </summary>
    static object lock_;
    internal static ModuleUninitializer _ModuleUninitializer;

    [SecuritySafeCritical]
    internal void AddHandler(EventHandler handler)
    {
      bool lockTaken = false;
      RuntimeHelpers.PrepareConstrainedRegions();
      try
      {
        // The ref overload sets lockTaken only if the lock was actually acquired, so the finally
        // block releases only a lock this thread holds.
        Monitor.Enter(lock_, ref lockTaken);
        // Prepares the delegate ahead of time for a constrained execution region, since it is
        // later invoked during unload inside such a region.
        RuntimeHelpers.PrepareDelegate(handler);
        Push(handler);
      }
      finally
      {
        if (lockTaken)
        {
          Monitor.Exit(lock_);
        }
      }
    }

    [SecurityCritical]
    static ModuleUninitializer()
    {
      lock_ = new object();
      // Creating the single instance here runs the private constructor, which registers the unload
      // handler once per domain.
      _ModuleUninitializer = new ModuleUninitializer();
    }

    [SecuritySafeCritical]
    private ModuleUninitializer()
    {
      EventHandler handler = new EventHandler(SingletonDomainUnload);
      // The same delegate is attached to both events, so the stored handlers run whether the
      // domain unloads or the process exits.
      AppDomain.CurrentDomain.DomainUnload += handler;
      AppDomain.CurrentDomain.ProcessExit += handler;
    }

    [SecurityCritical]
    [PrePrepareMethod]
    private void SingletonDomainUnload(object source, EventArgs arguments)
    {
      IEnumerator enumerator;
      IDisposable disposable;
      bool lockTaken = false;
      RuntimeHelpers.PrepareConstrainedRegions();
      try
      {
        Monitor.Enter(lock_, ref lockTaken);
        enumerator = GetEnumerator();
        try
        {
          // A Stack enumerates the newest item first, so handlers run in reverse order of
          // registration. If A was added and then B, B runs before A. If a handler throws, the
          // rest are skipped, and the exception leaves after the enumerator is disposed and the
          // lock is released.
          while (enumerator.MoveNext())
          {
            ((EventHandler)enumerator.Current).Invoke(source, arguments);
          }
        }
        finally
        {
          disposable = enumerator as IDisposable;
          if (disposable != null)
          {
            disposable.Dispose();
          }
        }
      }
      finally
      {
        if (lockTaken)
        {
          Monitor.Exit(lock_);
        }
      }
    }
  };
}
