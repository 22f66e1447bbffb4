using StubInstaller.Constants;
using System;
using System.Diagnostics;
using System.Threading;

namespace StubInstaller.Utilities
{
    /// <summary>
    /// Drives Windows services through sc.exe only: the state is read from "sc.exe query", and
    /// start, stop and delete go through Functions.RunSCCommand.
    /// </summary>
    public static class ServiceHelper
    {
        public static ServiceStatus GetServiceStatus(string name)
        {
            var output = Functions.RunExecutable("sc.exe", "query \"" + name + "\"", "", name + " - SC Query");
            // 1060: the specified service does not exist as an installed service.
            if (output.Contains("FAILED 1060"))
            {
                return ServiceStatus.NotFound;
            }
            if (output.Contains("START_PENDING"))
            {
                return ServiceStatus.StartPending;
            }
            if (output.Contains("STOP_PENDING"))
            {
                return ServiceStatus.StopPending;
            }
            return output.Contains("RUNNING") ? ServiceStatus.Running : ServiceStatus.Stopped;
        }

        public static bool IsServiceInstalled(string name)
        {
            return GetServiceStatus(name) != ServiceStatus.NotFound;
        }

        /// <summary>
        /// Waits up to timeoutMs for the service to run; a service that is stopped again after the
        /// start failed is given up at once.
        /// </summary>
        public static bool StartService(string name, int timeoutMs = 30000)
        {
            try
            {
                Functions.RunSCCommand(SCCommand.Start, name);
                return WaitForStatus(name, ServiceStatus.StartPending, timeoutMs) == ServiceStatus.Running;
            }
            catch (Exception ex)
            {
                Log.Exception($"Unable to start {name}", ex, nameof(StartService));
            }
            return false;
        }

        public static void StopAndDeleteService(string name)
        {
            try
            {
                if (!IsServiceInstalled(name))
                {
                    return;
                }
                Functions.RunSCCommand(SCCommand.Stop, name);
                WaitForStatus(name, ServiceStatus.StopPending, 5000);
                Functions.RunSCCommand(SCCommand.Delete, name);
            }
            catch (Exception ex)
            {
                Log.Exception($"Unable to stop and delete {name}", ex, nameof(StopAndDeleteService));
            }
        }

        /// <summary>
        /// Polls the service while it is in the pending state, for up to timeoutMs, and returns
        /// the last state seen.
        /// </summary>
        private static ServiceStatus WaitForStatus(string name, ServiceStatus pending, int timeoutMs)
        {
            var watch = Stopwatch.StartNew();
            var status = GetServiceStatus(name);
            while (status == pending && watch.ElapsedMilliseconds < timeoutMs)
            {
                Thread.Sleep(500);
                status = GetServiceStatus(name);
            }
            return status;
        }
    }
}
