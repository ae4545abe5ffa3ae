/*
 * Finds which program owns a window. The window's thread gives a process id, and that process's
 * main module gives the executable's file name. Together with GetForegroundWindow, this tells
 * which program's window is in front.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace MIRIVO.Bg.CommonHelper
{
    public static class WindowHelper
    {
        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

        /// <summary>
        /// The file name of the window's program, for example "Teams.exe".
        /// </summary>
        public static string GetWindowExeName(IntPtr window)
        {
            GetWindowThreadProcessId(window, out var processId);
            using (var process = Process.GetProcessById((int)processId))
            {
                return Path.GetFileName(process.MainModule.FileName);
            }
        }
    }
}
