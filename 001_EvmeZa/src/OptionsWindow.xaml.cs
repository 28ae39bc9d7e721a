/*
 * Lists the current display's modes of at least 800x600 in a combo box and stores the chosen one
 * in the client executable under the working directory's Launcher folder. When the window opens,
 * the constructor fills the combo and reads back the width and height already stored in that
 * binary so they can be preselected. Save parses the selection and patches both values in memory
 * before writing the file back. Reading and writing both locate each value by searching the file
 * for its 4-byte marker pattern and using the int32 that follows it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Win32;
using Dallevo.Core.Logging;

namespace EvmeZa
{
    public partial class OptionsWindow : Window
    {
        public OptionsWindow()
        {
            InitializeComponent();
            // This must run after InitializeComponent, because it fills ResolutionComboBox, which
            // that call creates.
            PopulateResolutions();
        }

        /// <summary>
        /// With a null device name, the call describes the current display device; it returns false
        /// once iModeNum passes the last available mode.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool EnumDisplaySettings(
            string? lpszDeviceName, int iModeNum, ref DeviceMode lpDevMode);

        /// <summary>
        /// The field order and sizes must match the Win32 DEVMODE structure, or the API writes
        /// width and height into the wrong fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct DeviceMode
        {
            private const int CCHDEVICENAME = 32;
            private const int CCHFORMNAME = 32;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHDEVICENAME)]
            public string DeviceName;
            public short SpecVersion;
            public short DriverVersion;
            public short StructSize;
            public short DriverExtra;
            public int Fields;
            public int PositionX;
            public int PositionY;
            public int DisplayOrientation;
            public int FixedOutput;
            public short Color;
            public short Duplex;
            public short YResolution;
            public short TTOption;
            public short Collate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHFORMNAME)]
            public string FormName;
            public short LogPixels;
            public int BitsPerPel;
            public int PelsWidth;
            public int PelsHeight;
            public int DisplayFlags;
            public int DisplayFrequency;
            public int IcmMethod;
            public int IcmIntent;
            public int MediaType;
            public int DitherType;
            public int Reserved1;
            public int Reserved2;
            public int PanningWidth;
            public int PanningHeight;
        }

        private void PopulateResolutions()
        {
            foreach (var res in GetUniqueResolutions())
            {
                ResolutionComboBox.Items.Add(res);
            }

            if (ResolutionComboBox.Items.Count > 0)
            {
                // Load previously saved resolution from local data
                string? savedRes = ReadSavedResolution();
                // Strings compare by value, so a "1920x1080" read from the binary matches the
                // combo entry; a stored size that is not among the current modes falls back to the
                // first, smallest entry.
                if (savedRes != null && ResolutionComboBox.Items.Contains(savedRes))
                    ResolutionComboBox.SelectedItem = savedRes;
                else
                    ResolutionComboBox.SelectedIndex = 0;
            }
        }

        private static IEnumerable<string> GetUniqueResolutions()
        {
            var resolutions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // StructSize has to be set before the first call so the API knows how large a
            // structure it may fill.
            DeviceMode vDevMode = new DeviceMode { StructSize = (short)Marshal.SizeOf<DeviceMode>() };
            int i = 0;

            // Mode indices count up from 0 until the call fails, and the same struct is reused for
            // every mode.
            while (EnumDisplaySettings(null, i, ref vDevMode))
            {
                // Many modes differ only in colour depth or refresh rate, so the set keeps one
                // "WxH" entry per size.
                if (vDevMode.PelsWidth >= 800 && vDevMode.PelsHeight >= 600)
                {
                    resolutions.Add($"{vDevMode.PelsWidth}x{vDevMode.PelsHeight}");
                }
                i++;
            }

            // The entries are sorted numerically, because an ordinal string sort would put
            // "1024x768" before "800x600".
            return resolutions.Select(r => r.Split('x'))
                              .Select(parts => (Width: int.Parse(parts[0]), Height: int.Parse(parts[1])))
                              .OrderBy(r => r.Width)
                              .ThenBy(r => r.Height)
                              .Select(r => $"{r.Width}x{r.Height}");
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // If nothing is selected, the dialog still closes with a true result and nothing is
            // written.
            if (ResolutionComboBox.SelectedItem is string resolution)
            {
                if (!SaveResolutionToClientDll(resolution))
                {
                    // Returning here keeps the window open so the user can close the game and try
                    // again.
                    MessageBox.Show(this, "Failed to write resolution. Make sure the game is closed.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Patches the XRES (0x01F7) and YRES (0x01F8) values in the client binary.
        /// Each value is stored as an int32 directly after its int32 marker.
        /// </summary>
        private static bool SaveResolutionToClientDll(string resolution)
        {
            if (!TryParseResolution(resolution, out int width, out int height))
                return false;

            string clientPath = Path.Combine(Globals.WorkingDirectory, "Launcher", "vsro.exe");

            if (!File.Exists(clientPath))
            {
                Logger.Error("OptionsWindow: vsro.exe not found at: " + clientPath);
                return false;
            }

            try
            {
                // Both values are patched in the in-memory copy, and the file is written only when
                // both markers were found, so it is never left with just one value changed.
                byte[] data = File.ReadAllBytes(clientPath);
                bool patchedW = FindAndReplaceInt32(data, 0x01F7, width);
                bool patchedH = FindAndReplaceInt32(data, 0x01F8, height);

                if (!patchedW || !patchedH)
                {
                    Logger.Error("OptionsWindow: XRES/YRES pattern not found in vsro.exe.");
                    return false;
                }

                File.WriteAllBytes(clientPath, data);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("OptionsWindow: Failed to patch vsro.exe.", ex);
                return false;
            }
        }

        /// <summary>
        /// Reads the currently saved resolution from the client binary so the options
        /// window opens on the correct selection.
        /// </summary>
        private static string? ReadSavedResolution()
        {
            string clientPath = Path.Combine(Globals.WorkingDirectory, "Launcher", "vsro.exe");
            if (!File.Exists(clientPath)) return null;
            try
            {
                byte[] data = File.ReadAllBytes(clientPath);
                if (FindInt32(data, 0x01F7, out int w) && FindInt32(data, 0x01F8, out int h))
                {
                    // A stored zero or negative size yields null, which makes the combo fall back
                    // to its first entry.
                    if (w <= 0 || h <= 0) return null;
                    return $"{w}x{h}";
                }
            }
            catch (Exception ex)
            {
                Logger.Error("OptionsWindow: Failed to read resolution from vsro.exe.", ex);
            }
            return null;
        }

        // ------------------------------------------------------------------ helpers

        private static bool FindAndReplaceInt32(byte[] data, int marker, int value)
        {
            byte[] pattern = BitConverter.GetBytes(marker);
            byte[] replacement = BitConverter.GetBytes(value);
            if (!FindPattern(data, pattern, out int idx))
                return false;
            // This overwrites the four bytes right after the first matching marker; later
            // occurrences are left unchanged.
            Buffer.BlockCopy(replacement, 0, data, idx + 4, replacement.Length);
            return true;
        }

        private static bool FindInt32(byte[] data, int marker, out int value)
        {
            value = 0;
            byte[] pattern = BitConverter.GetBytes(marker);
            if (FindPattern(data, pattern, out int idx))
            {
                // The value is read from the four bytes that follow the marker, which is the same
                // place FindAndReplaceInt32 writes to.
                value = BitConverter.ToInt32(data, idx + 4);
                return true;
            }
            return false;
        }

        private static bool FindPattern(byte[] data, byte[] pattern, out int index)
        {
            // The search stops at data.Length - 8 so that the marker and its 4-byte value both fit
            // in the array. For example, with 100 bytes the last start index is 92, and the value
            // then occupies bytes 96 to 99.
            index = -1;

            // Prefer a marker preceded by its length byte (2)
            for (int i = 1; i <= data.Length - 8; i++)
            {
                // The first pass accepts a match only if the byte before it is 2, which is why it
                // starts at index 1.
                if (data[i-1] == 2 && data[i] == pattern[0] && data[i+1] == pattern[1] &&
                    data[i+2] == pattern[2] && data[i+3] == pattern[3])
                {
                    index = i;
                    return true;
                }
            }

            // If no match was preceded by a 2, the first occurrence anywhere in the data is used
            // instead.
            for (int i = 0; i <= data.Length - 8; i++)
            {
                if (data[i] == pattern[0] && data[i+1] == pattern[1] &&
                    data[i+2] == pattern[2] && data[i+3] == pattern[3])
                {
                    index = i;
                    return true;
                }
            }
            return false;
        }

        private static bool TryParseResolution(string res, out int width, out int height)
        {
            width = height = 0;
            // With TrimEntries, "1920 x 1080" parses to 1920 and 1080, while "800" gives one part
            // and fails.
            var split = res.Split('x', StringSplitOptions.TrimEntries);
            if (split.Length != 2) return false;
            return int.TryParse(split[0], out width) && int.TryParse(split[1], out height);
        }
    }
}
