/*
 * Offers two view helpers: one keeps GridView columns from shrinking below a small minimum width,
 * and the other starts a program through the Windows shell via ShellExecuteEx.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Controls;

namespace GoPxLNETCommon.View
{
    public class ViewUtils {
        /// <summary>
        /// Asks ShellExecuteEx to fill hProcess. StartDesktopProcess closes that handle.
        /// </summary>
        const uint SEE_MASK_NOCLOSEPROCESS = 0x0000_0040;
        const int SW_SHOW = 5;
        /// <summary>
        /// Smallest width, in device-independent units, that a GridView column keeps after a
        /// resize.
        /// </summary>
        const int MinimumColumnWidth = 4;
        
        /// <summary>
        /// Field order and types mirror the native SHELLEXECUTEINFO layout, so reordering them
        /// breaks the call; CharSet.Auto pairs the strings with the matching ShellExecuteEx entry
        /// point.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        struct ShellExecuteInfo
        {
            public int cbSize;
            public uint fMask;
            public IntPtr hwnd;
            [MarshalAs (UnmanagedType.LPTStr)]
            public string lpVerb;
            [MarshalAs (UnmanagedType.LPTStr)]
            public string lpFile;
            [MarshalAs (UnmanagedType.LPTStr)]
            public string lpParameters;
            [MarshalAs (UnmanagedType.LPTStr)]
            public string lpDirectory;
            public int nShow;
            public IntPtr hInstApp;
            public IntPtr lpIDList;
            [MarshalAs (UnmanagedType.LPTStr)]
            public string lpClass;
            public IntPtr hkeyClass;
            public uint dwHotKey;
            public IntPtr hIcon;
            public IntPtr hProcess;
        }
        
        [DllImport("user32.dll")]
        private static extern IntPtr GetDesktopWindow();
        [DllImport("shell32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool ShellExecuteEx(ref ShellExecuteInfo lpExecInfo);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr hObject);
        
        public static void AdjustColumnMinWidth(ViewBase view)
        {
            // Views other than GridView are left alone, and only the columns present now get a
            // handler.
            if (view is not GridView grid) return;
            
            foreach (var column in grid.Columns)
            {
                ((INotifyPropertyChanged)column).PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName != nameof(column.ActualWidth)) return;
                    
                    var col = (GridViewColumn)sender;
                    const double min = MinimumColumnWidth;
                    // For example, a column dragged to 2 wide is reset to 4.
                    if (col.ActualWidth < min) col.Width = min;
                };
            }
        }

        /// <summary>
        /// Launches the file with the desktop window as owner and returns without waiting; a
        /// failure throws Win32Exception with the last Win32 error code.
        /// </summary>
        public static void StartDesktopProcess(string fileName, string arguments, string workingDirectory) {
            var info = new ShellExecuteInfo();
            // cbSize must hold the marshaled struct size for the call to accept the struct.
            info.cbSize = Marshal.SizeOf(typeof(ShellExecuteInfo));
            info.fMask = SEE_MASK_NOCLOSEPROCESS;
            info.hwnd = GetDesktopWindow();
            info.lpFile = fileName;
            info.lpParameters = arguments;
            info.lpDirectory = workingDirectory;
            info.nShow = SW_SHOW;
        
            if (!ShellExecuteEx(ref info))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            // hProcess can be zero even on success, so the handle is closed only when one was
            // returned.
            if (info.hProcess != IntPtr.Zero)
                CloseHandle(info.hProcess);
        }
    }
}
