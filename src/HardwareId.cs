/*
 * Runs WMI queries to build an identifier string for the current machine and user and to log
 * operating system, CPU and GPU details. GetSearcher builds the query for a Win32_ class, and
 * GetId and LogDeviceInfo both use it, skipping a class when it returns null.
 */
using Core.Logger;
using System;
using System.Management;

namespace Launcher
{
    public static class HardwareId
    {
        /// <summary>
        /// Suffixes for GetSearcher: DiskDrive becomes the query on Win32_DiskDrive.
        /// </summary>
        private static readonly string HDDdevice = "DiskDrive";
        private static readonly string GPUdevice = "VideoController";
        private static readonly string CPUdevice = "Processor";
        private static readonly string OSdevice = "OperatingSystem";

        /// <summary>
        /// Joins machine name, user name and the first disk's serial number with no separator. If
        /// the searcher could not be built the text XXXXX is used; if the query throws the serial
        /// part stays empty, so only the names remain.
        /// </summary>
        public static string GetId()
        {
            string HDid = "";

            try
            {
                using var searcher = GetSearcher(HDDdevice);
                if (searcher != null)
                {
                    using var found = searcher.Get();
                    foreach (var msObj in found)
                    {
                        HDid = msObj["SerialNumber"]?.ToString() ?? "";
                        break;
                    }
                }
                else
                    HDid = "XXXXX";
            }
            catch (Exception ex)
            {
                LogService.Instance.Warning("Error occured while retrieving HDD serial: " + ex.Message);
            }

            return Environment.MachineName + Environment.UserName + HDid;
        }

        public static ManagementObjectSearcher GetSearcher(string device)
        {
            ManagementObjectSearcher searcher = null;
            try
            {
                // Only construction is guarded here; the query runs later, when the caller calls
                // Get.
                searcher = new ManagementObjectSearcher("SELECT * FROM Win32_" + device);
            }
            catch (Exception ex)
            {
                LogService.Instance.Warning("Error aqquiring " + device + " info: " + ex.Message);
            }

            return searcher;
        }

        /// <summary>
        /// Writes one line per instance returned, so two video controllers give two GPU lines.
        /// Errors from the queries are not caught here and reach the caller.
        /// </summary>
        public static void LogDeviceInfo()
        {
            var searcher = GetSearcher(OSdevice);
            if (searcher != null)
            {
                using (searcher)
                using (var found = searcher.Get())
                foreach (var msObj in found)
                {
                    var name = msObj["Caption"]?.ToString() ?? "Unknown";
                    var version = msObj["Version"]?.ToString() ?? "Unknown";
                    var arch = msObj["OSArchitecture"]?.ToString() ?? "Unknown";
                    LogService.Instance.Info("OS: " + name + " " + arch + " " + version);
                }
            }

            searcher = GetSearcher(CPUdevice);
            if (searcher != null)
            {
                using (searcher)
                using (var found = searcher.Get())
                foreach (var msObj in found)
                {
                    var name = msObj["Name"]?.ToString() ?? "Unknown";
                    LogService.Instance.Info("CPU: " + name);
                }
            }

            searcher = GetSearcher(GPUdevice);
            if (searcher != null)
            {
                using (searcher)
                using (var found = searcher.Get())
                foreach (var msObj in found)
                {
                    var name = msObj["Name"]?.ToString() ?? "Unknown";
                    LogService.Instance.Info("GPU: " + name);
                }
            }
        }
    }
}
