/*
 * The primary display's modes, from Windows' EnumDisplaySettings in user32 (Windows only).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace DOM2Launcher
{
    /// <summary>
    /// Lists the primary monitor's display modes by asking user32's EnumDisplaySettings for mode 0,
    /// 1, 2 and so on until it returns false, reusing one DEVMODE buffer. Resolutions keeps only
    /// width and height, so modes that differ only in colour depth or refresh rate collapse into
    /// one pair.
    /// </summary>
    internal static class Display
    {
        /// <summary>
        /// Field order and sizes must match the Win32 wide-character DEVMODE layout, since the API
        /// writes into this buffer by offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
            public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
            public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
            public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
            public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);

        /// <summary>
        /// Each (width, height) once, smallest first.
        /// </summary>
        public static List<Tuple<int, int>> Resolutions()
        {
            // The API reads dmSize to know how large a DEVMODE it was given, so it is set before
            // the first call.
            var dm = new DEVMODE { dmSize = (short)Marshal.SizeOf(typeof(DEVMODE)) };
            var modos = new List<Tuple<int, int>>();
            // null: o monitor principal
            for (int i = 0; EnumDisplaySettings(null, i, ref dm); i++)
                modos.Add(Tuple.Create(dm.dmPelsWidth, dm.dmPelsHeight));
            // Tuples compare by value, so 1920x1080 at 60 Hz and at 144 Hz leave one entry.
            return modos.Distinct().OrderBy(r => r.Item1).ThenBy(r => r.Item2).ToList();
        }
    }
}
