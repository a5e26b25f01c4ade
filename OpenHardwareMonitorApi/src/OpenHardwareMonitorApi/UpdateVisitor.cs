/*
 * Visitor that refreshes hardware readings: visiting the computer traverses its hardware, and each
 * hardware item updates itself and then passes the visitor down to its sub-hardware. Sensors and
 * parameters are ignored.
 */
using LibreHardwareMonitor.Hardware;

namespace OpenHardwareMonitorApi
{
    public class UpdateVisitor : IVisitor
    {
        public virtual void VisitComputer(IComputer computer)
        {
            computer.Traverse(this);
        }

        public virtual void VisitHardware(IHardware hardware)
        {
            hardware.Update();
            foreach (IHardware subHardware in hardware.SubHardware)
            {
                subHardware.Accept(this);
            }
        }

        public virtual void VisitSensor(ISensor sensor) { }

        public virtual void VisitParameter(IParameter parameter) { }
    };
};//end of namespace OpenHardwareMonitorApi
