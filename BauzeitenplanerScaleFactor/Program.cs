/*
 * Prints the display scale factor to standard output with two decimals, after writing a registry
 * compatibility entry for a phantomjs.exe located relative to the program's folder. Main runs the
 * registry step first, and that step swallows any error so the measurement still runs. On OS
 * version 6.1 the factor comes from the user's LogPixels setting; otherwise it is the desktop's
 * physical vertical resolution divided by its logical one.
 */
using System;
using System.Runtime.InteropServices;
using System.Globalization;
using Microsoft.Win32;

namespace BauzeitenplanerScaleFactor
{
    class Program
    {
        public enum DeviceCap
        {
            VERTRES = 10,
            DESKTOPVERTRES = 117
        }

        [DllImport("gdi32.dll")]
        static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        static void Main(string[] args)
        {
            SetPhantomJsCompatibility();

            // Invariant culture keeps the decimal point, so 1.25 prints as "1.25" rather than
            // "1,25".
            Console.Write(getScalingFactor().ToString("0.00", CultureInfo.InvariantCulture));

            Environment.Exit(0);
        }

        static void SetPhantomJsCompatibility()
        {
            try
            {
                string executable_directory = AppDomain.CurrentDomain.BaseDirectory;
                // BaseDirectory ends with a separator, so four characters cover a three-letter
                // folder plus its trailing backslash.
                string phantom_directory = executable_directory.Remove(executable_directory.Length - 4, 4); //remove BIN
                string phantom_js_path = phantom_directory + "GANTT_PRINT\\" + "phantomjs.exe";
                string compatibilitySettings = "~ HIGHDPIAWARE VISTASP2";

                // The value name is the full executable path and the data is the layer string.
                Registry.SetValue("HKEY_CURRENT_USER\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\AppCompatFlags\\Layers", phantom_js_path, compatibilitySettings);
            }
            catch (Exception)
            {
            }                                  
        }

        static float getScalingFactor()
        {
            int osVersionMajor = Environment.OSVersion.Version.Major;
            int osVersionMinor = Environment.OSVersion.Version.Minor;
            if (osVersionMajor == 6 && osVersionMinor == 1) {
                RegistryKey key = Registry.CurrentUser.OpenSubKey("Control Panel\\Desktop");
                if (key != null) {
                    object keyValue = key.GetValue("LogPixels");
                    if (keyValue != null) {
                        switch ((Int32)keyValue) {
                            // 90 maps to 1.0 rather than 90/96 = 0.9375.
                            case 90:
                                return 1.0f;
                            case 120:
                                return 1.25f;
                            case 144:
                                return 1.5f;
                            default:
                                // Other settings scale against 96, e.g. 192 gives 2.0.
                                return (Int32)keyValue / 96.0f;
                        }
                    }
                }
                // A missing key or value falls back to no scaling.
                return 1.0f;
            }
            else {
                using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero)) {
                    IntPtr hdc = graphics.GetHdc();
                    int logicalScreenHeight = GetDeviceCaps(hdc, (int)DeviceCap.VERTRES);
                    int physicalScreenHeight = GetDeviceCaps(hdc, (int)DeviceCap.DESKTOPVERTRES);
                    graphics.ReleaseHdc(hdc);
                    // With a physical height of 2160 and a logical height of 1440, this gives 1.5.
                    return (float)physicalScreenHeight / logicalScreenHeight;
                }
            }
        }
    }
}
