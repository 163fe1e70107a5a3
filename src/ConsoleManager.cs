using System;
using System.IO;
using System.Runtime.InteropServices;

namespace PatentWaiter
{
    /// <summary>
    /// Opens and closes a console window for the log output of this window application.
    /// </summary>
    public static class ConsoleManager
    {
        [DllImport("kernel32.dll")]
        private static extern bool AllocConsole();

        [DllImport("kernel32.dll")]
        private static extern bool FreeConsole();

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        public static void Show()
        {
            if (GetConsoleWindow() == IntPtr.Zero)
            {
                AllocConsole();
                // Console.Out may already point at the missing console of a window application,
                // so both writers are opened again on the new console's handles.
                Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
                Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
            }
        }

        public static void Hide()
        {
            if (GetConsoleWindow() != IntPtr.Zero)
            {
                FreeConsole();
            }
        }
    }
}
