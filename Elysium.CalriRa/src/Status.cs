/*
 * Reports service start-up and shut-down progress to the Windows service control manager through
 * SetServiceStatus, using the handle given to the constructor. ServiceState and ServiceStatus
 * mirror the native state constants and the SERVICE_STATUS structure, so their values and field
 * order must stay as they are.
 */
using System;
using System.Runtime.InteropServices;

public enum ServiceState
{
    SERVICE_STOPPED = 0x01,
    SERVICE_START_PENDING = 0x02,
    SERVICE_STOP_PENDING = 0x03,
    SERVICE_RUNNING = 0x04,
    SERVICE_CONTINUE_PENDING = 0x05,
    SERVICE_PAUSE_PENDING = 0x06,
    SERVICE_PAUSED = 0x07
}

[StructLayout(LayoutKind.Sequential)]
public struct ServiceStatus
{
    public int dwServiceType;
    public ServiceState dwCurrentState;
    public int dwControlsAccepted;
    public int dwWin32ExitCode;
    public int dwServiceSpecificExitCode;
    public int dwCheckPoint;
    public int dwWaitHint;
};

namespace Elysium.CalriRa
{
    public class Status
    {
        private readonly IntPtr serviceHandle;

        public Status(IntPtr serviceHandle)
        {
            this.serviceHandle = serviceHandle;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetServiceStatus(IntPtr handle, ref ServiceStatus serviceStatus);

        /// <summary>
        /// Each call sends checkpoint 1 and a wait hint in milliseconds, so 30 seconds becomes
        /// 30000. Above 2147483 seconds the multiplication wraps to a negative value in an
        /// unchecked context. Other fields, including dwServiceType, stay 0.
        /// </summary>
        public void Starting(int timeoutSec)
        {
            ServiceStatus serviceStatus = new ServiceStatus();
            serviceStatus.dwCurrentState = ServiceState.SERVICE_START_PENDING;
            serviceStatus.dwCheckPoint = 1;
            serviceStatus.dwWaitHint = timeoutSec * 1000;
            SetServiceStatus(serviceHandle, ref serviceStatus);
        }

        public void Stopping(int timeoutSec)
        {
            ServiceStatus serviceStatus = new ServiceStatus();
            serviceStatus.dwCurrentState = ServiceState.SERVICE_STOP_PENDING;
            serviceStatus.dwCheckPoint = 1;
            serviceStatus.dwWaitHint = timeoutSec * 1000;
            SetServiceStatus(serviceHandle, ref serviceStatus);
        }
    }
}
