using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LanTester
{
    /// <summary>Small helpers that .NET Framework 4.8 lacks or that only Windows provides.</summary>
    static class Compat
    {
        const int EM_SETCUEBANNER = 0x1501;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        /// <summary>The program's own icon, taken from its executable; null when it has none.</summary>
        public static Icon AppIcon
        {
            get
            {
                try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
                catch (Exception) { return null; }
            }
        }

        /// <summary>Grey hint text shown while the box is empty (Windows' cue banner).</summary>
        public static void SetPlaceholder(TextBox box, string text)
        {
            // Without user32 (Mono on Linux) the box simply has no hint.
            try { SendMessage(box.Handle, EM_SETCUEBANNER, (IntPtr)1, text); }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }

        public static double Clamp(double value, double min, double max) => Math.Min(Math.Max(value, min), max);
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>Needed by the compiler for record structs and init accessors on .NET Framework.</summary>
    static class IsExternalInit { }
}
