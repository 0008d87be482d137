// Stand-in for the maker's update agent. UpdateChecker.StartUpdateAgent starts it with the
// environment UpdateAppCode, UpdateProcessName and UpdateProcessExe (and the access token as its
// argument, unused here) and exits. It prints the app code, waits until that process has exited
// and starts UpdateProcessExe again. The server stand-in holds no launcher builds, so it installs
// nothing, and it restarts the launcher with -noupdate: else the launcher would find the same
// update at once and start the agent again.
using System;
using System.Diagnostics;

namespace UpdateAgent
{
    static class Program
    {
        static void Main()
        {
            Console.WriteLine("Updating " + Environment.GetEnvironmentVariable("UpdateAppCode"));
            foreach (var process in Process.GetProcessesByName(Environment.GetEnvironmentVariable("UpdateProcessName") ?? ""))
                process.WaitForExit();
            Process.Start(Environment.GetEnvironmentVariable("UpdateProcessExe"), "-noupdate");
        }
    }
}
