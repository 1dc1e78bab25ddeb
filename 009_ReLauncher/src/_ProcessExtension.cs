/*
 * Reads a process's full command line through a WMI Win32_Process query on its id. Each row found
 * is appended with a space after it, so the result ends in a space, or is empty when no row
 * matches.
 */
using System.Diagnostics;
using System.Management;
using System.Text;

namespace ReLauncher
{
    public static class ProcessExtension
    {
        public static string GetCommandLine(this Process process)
        {
            var commandLine = new StringBuilder();
            using (var searcher = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + process.Id))
            {
                foreach (var cl in searcher.Get())
                {
                    commandLine.Append(cl["CommandLine"]);
                    commandLine.Append(" ");
                }
            }
            return commandLine.ToString();
        }
    }
}
