/*
 * Reports which of the given process names are running and whether any of their instances owns a
 * main window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Module
{
    public class ArrayProcessReader
    {
        public string ProcessName;
        public string ProcessStatus;
    }

    public static class FctGetUserProcess
    {
        internal static List<ArrayProcessReader> GetUserProcess(string[] ProcessList)
        {
            List<ArrayProcessReader> ArrayProcessReaders = new List<ArrayProcessReader>();

            foreach (string ProcessName in ProcessList)
            {
                // Names are matched without the .exe extension. A name with no running instance
                // adds nothing, and a name listed twice is reported twice.
                Process[] p = Process.GetProcessesByName(ProcessName);
                if (p.Length > 0)
                {
                    // One windowed instance is enough: two instances where only one has a
                    // MainWindowHandle still give RunningAndVisible.
                    string ProcessStatus = p.Any(process => process.MainWindowHandle != IntPtr.Zero) ? "RunningAndVisible" : "RunningButNotVisible";
                    ArrayProcessReaders.Add(new ArrayProcessReader { ProcessName = ProcessName, ProcessStatus = ProcessStatus });
                }
            }

            return ArrayProcessReaders;
        }
    }
}
