/*
 * Exercises the password, drive-mount, event-log, process-kill and service-status types through
 * their public calls. Each is judged by return values, messages, log entries and the status read
 * back from the service API. The mount tests run as sequences: a second Mount sees the first one's
 * connection, and a second Unmount finds none. Log assertions read the Application log filtered by
 * this instance's source name.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Elysium.CalriRa;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tests of Elysium.CalriRa. mpr.dll and advapi32.dll are the stand-ins built from stubs/; the event
    /// log is Mono's, in the folder that MONO_EVENTLOG_TYPE=local:&lt;dir&gt; names.
    /// </summary>
    public class CalriRaTests
    {
        /// <summary>
        /// xUnit makes one class instance per test, so each test gets its own event source and
        /// starts with no entries of it.
        /// </summary>
        private readonly string serviceName = "CalriRaTest" + Guid.NewGuid().ToString("N");

        /// <summary>
        /// Reads back the state, checkpoint and wait hint registered for a handle after each Status
        /// call.
        /// </summary>
        [DllImport("advapi32.dll")]
        private static extern bool QueryServiceStatus(IntPtr handle, out ServiceStatus serviceStatus);

        /// <summary>
        /// The assertions rely on entries coming back in write order.
        /// </summary>
        private EventLogEntry[] Entries()
        {
            return new EventLog("Application").Entries.Cast<EventLogEntry>().Where(e => e.Source == serviceName).ToArray();
        }

        [Fact]
        public void AesPassword_EncryptsAndDecryptsBack()
        {
            var password = AesPassword.Encrypt("pässword");

            // Expects the cipher text as dash-separated upper-case hex byte pairs, such as 0A-FF.
            Assert.Matches("^[0-9A-F]{2}(-[0-9A-F]{2})*$", password.EncryptedPassword);
            Assert.True(password.Configured);
            Assert.False(AesPassword.IsNullOrEmpty(password));
            // Decrypts through a new instance that holds only the three stored values, so the
            // round trip can't pass on state kept in the first one. The non-ASCII letter checks
            // that the text encoding survives.
            Assert.Equal("pässword", new AesPassword { EncryptedPassword = password.EncryptedPassword, Key = password.Key, IV = password.IV }.PlainValue);
        }

        [Fact]
        public void AesPassword_EmptyInputGivesEmptyInstance()
        {
            var password = AesPassword.Encrypt("");

            Assert.True(password.Empty);
            Assert.False(password.Configured);
            Assert.True(AesPassword.IsNullOrEmpty(password));
            Assert.True(AesPassword.IsNullOrEmpty(null));
        }

        [Fact]
        public void DriveMount_MountsOnceAndUnmounts()
        {
            var setting = new DriveMountSetting("M:", "\\\\server\\share", "user", AesPassword.Encrypt("secret"));
            string message;

            Assert.True(setting.Mount(out message));
            Assert.Equal("", message);
            Assert.True(setting.Mount(out message));
            Assert.Equal("Already mounted. Nothing to do.", message);

            Assert.True(setting.Unmount(out message));
            Assert.Equal("", message);
            Assert.False(setting.Unmount(out message));
            // The failed second Unmount reports its return code and the setting's drive letter in
            // the message.
            Assert.Contains("rc=2250", message);
            Assert.Contains("DriveLetter: M:", message);
        }

        [Fact]
        public void DriveMount_WithoutDriveLetterUnmountsByUncPath()
        {
            // Without a drive letter the connection must be found by its UNC path, and the
            // password here is a plain string.
            var setting = new DriveMountSetting("", "\\\\server\\deviceless", "", "");
            string message;

            Assert.True(setting.Mount(out message));
            Assert.True(setting.Unmount(out message));
        }

        [Fact]
        public void DriveMount_WithoutUncPathIsInsufficient()
        {
            var setting = new DriveMountSetting("N:", "", "", new PlainPassword(""));
            string message;

            Assert.False(setting.Mountable());
            // Mount refuses before any connection attempt when Mountable is false.
            Assert.False(setting.Mount(out message));
            Assert.Equal("Drive Mount Setting is insufficient. Stop trying to mount.", message);
        }

        [Fact]
        public void EventLogger_WritesEntryWithTypeAndItsEventId()
        {
            var logger = new EventLogger(serviceName, 100, 200, 300);

            logger.Info("info");
            logger.Warn("warn");
            logger.Error("error");

            var entries = Entries();
            Assert.Equal(new[] { "info", "warn", "error" }, entries.Select(e => e.Message));
            Assert.Equal(new[] { EventLogEntryType.Information, EventLogEntryType.Warning, EventLogEntryType.Error }, entries.Select(e => e.EntryType).ToArray());
            // Info, Warn and Error use the constructor's first, second and third id, read back as
            // InstanceId.
            Assert.Equal(new long[] { 100, 200, 300 }, entries.Select(e => e.InstanceId));
        }

        [Fact]
        public void PidProcessMonitor_KillsProcess()
        {
            var process = Process.Start("sleep", "60");

            new PidProcessMonitor(new EventLogger(serviceName, 1, 2, 3)).KillSafelyWithEventLogging(process.Id);

            Assert.True(process.WaitForExit(5000));
            // A successful kill writes nothing to the log.
            Assert.Empty(Entries());
        }

        [Fact]
        public void PidProcessMonitor_UnknownPidLogsErrorWithoutThrowing()
        {
            var process = Process.Start("true");
            // Waiting for exit leaves a known id with no running process, which must log one Error
            // entry instead of throwing.
            process.WaitForExit();

            new PidProcessMonitor(new EventLogger(serviceName, 1, 2, 3)).KillSafelyWithEventLogging(process.Id);

            var entry = Assert.Single(Entries());
            Assert.Equal(EventLogEntryType.Error, entry.EntryType);
            Assert.StartsWith("failed to kill process: ", entry.Message);
        }

        [Fact]
        public void Status_ReportsPendingStatesToScm()
        {
            var handle = new IntPtr(0x5C3);
            var status = new Status(handle);
            ServiceStatus reported;

            // Starting takes seconds: 30 is reported as 30 * 1000 = 30000 ms, with checkpoint 1 on
            // the first call.
            status.Starting(30);
            Assert.True(QueryServiceStatus(handle, out reported));
            Assert.Equal(ServiceState.SERVICE_START_PENDING, reported.dwCurrentState);
            Assert.Equal(1, reported.dwCheckPoint);
            Assert.Equal(30000, reported.dwWaitHint);

            status.Stopping(5);
            Assert.True(QueryServiceStatus(handle, out reported));
            Assert.Equal(ServiceState.SERVICE_STOP_PENDING, reported.dwCurrentState);
            Assert.Equal(5000, reported.dwWaitHint);
        }
    }
}
