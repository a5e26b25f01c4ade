/*
 * Lazily creates one shared holder for a LibreHardwareMonitor Computer and an UpdateVisitor. Init
 * must run before UnInit, since only Init creates the computer. Dispose(bool) does no work here.
 */
using LibreHardwareMonitor.Hardware;
using System;
using System.Runtime.InteropServices;

namespace OpenHardwareMonitorApi
{
    public class MonitorGlobal : IDisposable
    {

        private static MonitorGlobal m_instance = null;
        public Computer computer;
        public UpdateVisitor updateVisitor;


        public MonitorGlobal() { }
        public static MonitorGlobal Instance()
        {
            if (m_instance == null)
            {
                // The first call creates the instance, and later calls return that same object.
                m_instance = new MonitorGlobal();
            }
            return m_instance;
        }

        public void Init([MarshalAs(UnmanagedType.U1)] Boolean useRing0)
        {
            updateVisitor = new UpdateVisitor();
            computer = new Computer();
            // Passes the caller's useRing0 flag straight to Computer.Open.
            computer.Open(useRing0);
            GC.KeepAlive(this);
        }

        public void UnInit()
        {
            // Throws NullReferenceException if Init was never called, because computer is still
            // null.
            computer.Close();
            GC.KeepAlive(this);
        }



        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] Boolean disposing)
        {
        }




        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
