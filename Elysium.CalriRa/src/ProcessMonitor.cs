/*
 * Kills a process by ID and logs any failure instead of throwing.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;

namespace Elysium.CalriRa
{
    public class PidProcessMonitor
    {
        private readonly EventLogger logger;

        public PidProcessMonitor(EventLogger logger)
        {
            this.logger = logger;
        }

        public void KillSafelyWithEventLogging(int pid)
        {
            try
            {
                // An exited process makes Kill throw InvalidOperationException and a denied kill
                // throws Win32Exception, both logged as warnings. An unknown ID makes
                // GetProcessById throw ArgumentException, which reaches the last handler and is
                // logged as an error.
                Process.GetProcessById(pid).Kill();
            }
            catch (Win32Exception wex)
            {
                this.logger.Warn("failed to kill process: " + wex.Message);
            }
            catch (InvalidOperationException ioex)
            {
                this.logger.Warn("failed to kill process: " + ioex.Message);
            }
            catch (Exception ex)
            {
                this.logger.Error("failed to kill process: " + ex.Message);
            }
        }
    }
}
