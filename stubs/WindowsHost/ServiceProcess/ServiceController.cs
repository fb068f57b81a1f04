// Stand-in for System.ServiceProcess.ServiceController: the model's services; a service with a process name keeps a real OS process of that name while it runs.
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using WindowsHost;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController : IDisposable
    {
        public ServiceController(string name) { ServiceName = name; }

        public string ServiceName { get; }

        private ServiceEntry Find(HostModel h) => h.Services.FirstOrDefault(s => string.Equals(s.Name, ServiceName, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"Service {ServiceName} was not found on computer '.'.");

        public ServiceControllerStatus Status
        {
            get
            {
                lock (HostModel.Sync)
                    return IsRunning(Find(HostModel.Current)) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
            }
        }

        public void Stop()
        {
            HostModel.Update(h =>
            {
                var s = Find(h);
                if (!IsRunning(s))
                    throw new InvalidOperationException($"Cannot stop {ServiceName} service on computer '.'.", new Win32Exception(1062));
                if (s.ProcessName != null)
                    try { Process.GetProcessById(s.ProcessId).Kill(); } catch (Exception) { }
                s.Running = false;
                s.ProcessId = 0;
            });
        }

        public void Start()
        {
            ServiceEntry s;
            lock (HostModel.Sync)
                s = Find(HostModel.Current);
            if (IsRunning(s))
                throw new InvalidOperationException($"Cannot start service {ServiceName} on computer '.'.", new Win32Exception(1056));
            // The logon (and any bad-password count it causes) stands even when the start fails.
            if (!HostModel.Current.CheckLogon(s.StartName, s.Password, 5))
                throw new InvalidOperationException($"Cannot start service {ServiceName} on computer '.'.", new Win32Exception(1069));
            HostModel.Update(h =>
            {
                s = Find(h);
                if (s.ProcessName != null)
                {
                    // A copy of sleep named after the service's process, so the OS lists that process name.
                    string dir = Path.Combine(Path.GetTempPath(), "windowshost-services");
                    string exe = Path.Combine(dir, s.ProcessName);
                    Directory.CreateDirectory(dir);
                    if (!File.Exists(exe))
                        File.Copy("/bin/sleep", exe);
                    // Its own standard streams, so it holds none of the caller's.
                    var psi = new ProcessStartInfo(exe, "infinity") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
                    using (var p = Process.Start(psi))
                        s.ProcessId = p.Id;
                }
                s.Running = true;
            });
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= end)
                    throw new System.ServiceProcess.TimeoutException("Time out has expired and the operation has not been completed.");
                Threading.Thread.Sleep(250);
            }
        }

        public void Dispose() { }

        internal static bool IsRunning(ServiceEntry s)
        {
            if (!s.Running || s.ProcessName == null)
                return s.Running;
            try
            {
                using (var p = Process.GetProcessById(s.ProcessId))
                    return !p.HasExited;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public class TimeoutException : Exception
    {
        public TimeoutException(string message) : base(message) { }
    }
}
