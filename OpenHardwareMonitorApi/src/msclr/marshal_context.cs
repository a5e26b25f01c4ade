/*
 * Holds native string buffers in disposable owner objects. UnicodeStringMarshaler copies a .NET
 * string into unmanaged UTF-16 memory, writes the buffer address to the caller's pointer, and
 * frees it on Dispose. NativePointerHandle passes its stored pointer to Module1.FreeNarrowString
 * when disposed. marshal_context keeps a list of such owners, and its Dispose disposes each
 * IDisposable entry in list order. Any pointer handed out stays valid only until its owner, or the
 * context that holds it, is disposed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace msclr
{
  namespace interop
  {
    /// <summary>
    /// Owns a native byte array and releases it through Module1.FreeNarrowString.
    /// </summary>
    internal class NativePointerHandle : context_node_base, IDisposable 
    {
      /// <summary>
      /// The pointer given to Module1.FreeNarrowString on either dispose path.
      /// </summary>
      unsafe sbyte* _ptr;

      unsafe void ReleasePointer()
      {
        Module1.FreeNarrowString(_ptr);
        GC.KeepAlive(this);
      }

      [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]

      protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
      {
        if (disposing)
        {
          Module1.FreeNarrowString(_ptr);
          GC.KeepAlive(this);
        }
        else
        {
          ReleasePointer();
        }
      }



      public void Dispose()
      {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
      }
    }

    internal class UnicodeStringMarshaler : context_node_base, IDisposable
    {
      IntPtr _ip;

      unsafe public UnicodeStringMarshaler(char** _to_object, string _from_object)
      {
        // Marshal.StringToHGlobalUni returns IntPtr.Zero for a null string. In that case the
        // caller receives a null pointer, and FreeBuffer later skips the free.
        _ip = Marshal.StringToHGlobalUni(_from_object);
        *_to_object = (char*)_ip.ToPointer();
        GC.KeepAlive(this);
      }
      void FreeBuffer()
      {
        // Only a non-zero handle is freed, which matches the null-string case from the
        // constructor.
        if (_ip != IntPtr.Zero)
        {
          Marshal.FreeHGlobal(_ip);
        }
        GC.KeepAlive(this);
      }

      [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]

      protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
      {
        if (disposing)
        {
          FreeBuffer();
        }
        else
        {
          FreeBuffer();
        }
      }



      public void Dispose()
      {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
      }
    }

    internal class marshal_context : IDisposable
    {
      /// <summary>
      /// Entries are added from outside this class. Entries that do not implement IDisposable stay
      /// in the list but are skipped at cleanup.
      /// </summary>
      internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

      public marshal_context()
      {

      }
      void CleanUp()
      {
        IDisposable item;
        LinkedList<object>.Enumerator enumerator = _clean_up_list.GetEnumerator();
        // For an empty list the first MoveNext returns false and nothing is disposed.
        if (enumerator.MoveNext())
        {
          do
          {
            item = enumerator.Current as IDisposable;
            if (item != null)
            {
              item.Dispose();
            }
          }
          while (enumerator.MoveNext());
        }
        GC.KeepAlive(this);
      }

      protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
      {
        // Cleanup happens only for an explicit Dispose; Dispose(false) leaves the list untouched.
        if (disposing)
        {
          CleanUp();
        }
      }


      public void Dispose()
      {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
      }
    }
  }
}
