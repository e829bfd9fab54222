/*
 * Manages Windows Error Reporting local crash dump settings for GoPxLService.exe under HKLM.
 * EnableCrashDumps opens the WER key and makes sure its LocalDumps subkey exists. It then adds a
 * GoPxLService.exe subkey with dump type, folder and count, but only when that subkey is absent.
 * DisableCrashDumps deletes that subkey, and IsCrashReportingEnabled reports whether it exists.
 * Every registry error, including missing rights to write HKLM, is caught and logged, so none of
 * the three methods throws.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;
using Microsoft.Win32;
using NLog;

namespace GoPxLNETCommon.Model
{
    public class CrashDump
    {
        #region Public methods

        /// <summary>
        /// The folder is written as DumpFolder, and only at the moment the service subkey is first
        /// created.
        /// </summary>
        public CrashDump(string instancesFolder)
        {
            _instancesFolder = instancesFolder;
        }

        /// <summary>
        /// An existing GoPxLService.exe subkey is left untouched, so a different instances folder
        /// reaches the registry only after DisableCrashDumps has removed the subkey.
        /// </summary>
        public void EnableCrashDumps()
        {
            try
            {
                using var werKey = Registry.LocalMachine.OpenSubKey(WerKey, true);
                if (werKey == null)
                {
                    // This should never happen. HKLM is an actual required registry key.
                    const string error = "No Windows Error Reporting registry key.";
                    // In silent mode the dialog is skipped, so an unattended run never waits on a
                    // message box.
                    if (!FileManager.IsSilent)
                    {
                        MessageBox.Show(error, "Error", MessageBoxButton.OK);
                    }

                    Logger.Error(error);
                    return;
                }

                // Logged only for information. A nonzero Disabled value does not stop the dump setup
                // below.
                var werState = werKey.GetValue("Disabled") is int value && value != 0 ? "disabled" : "enabled";
                Logger.Info("Windows Error Reporting is " + werState + ".");

                // The key is opened with full control so CreateGoPxLServiceDumpSettings can create
                // its subkey. If it is missing, it is created.
                var dumpsKey = werKey.OpenSubKey(DumpsKey,
                                                 RegistryKeyPermissionCheck.ReadWriteSubTree,
                                                 RegistryRights.FullControl);
                if (dumpsKey == null)
                {
                    dumpsKey = werKey.CreateSubKey(DumpsKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
                    Logger.Info("Enabled automatic crash dumps.");
                }

                // The using block disposes the key whether it was opened or just created.
                using (dumpsKey) CreateGoPxLServiceDumpSettings(dumpsKey);
            }
            catch(Exception e)
            {
                Logger.Error(e, "Error in registry operations for Windows Error Reporting.");
            }
        }

        /// <summary>
        /// Removes only the GoPxLService.exe subkey and leaves LocalDumps in place. If any level is
        /// missing, the null-conditional chain turns this into a no-op.
        /// </summary>
        public void DisableCrashDumps()
        {
            try
            {
                using var werKey = Registry.LocalMachine.OpenSubKey(WerKey, true);
                using var dumpsKey = werKey?.OpenSubKey(DumpsKey, true);
                using var serviceKey = dumpsKey?.OpenSubKey(GoPxLServiceKey, true);

                if (serviceKey != null)
                {
                    dumpsKey.DeleteSubKeyTree(GoPxLServiceKey);
                    Logger.Info("GoPxLService crash dumps disabled.");
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Error in registry operations for Windows Error Reporting.");
            }
        }

        /// <summary>
        /// Returns true only when the WER key, LocalDumps and the GoPxLService.exe subkey all
        /// exist. The Disabled value is logged but doesn't change the result, and the values inside
        /// the subkey are not checked.
        /// </summary>
        public bool IsCrashReportingEnabled()
        {
            try
            {
                using var werKey = Registry.LocalMachine.OpenSubKey(WerKey, false);
                if (werKey == null)
                {
                    // This should never happen. HKLM is an actual required registry key.
                    return false;
                }

                var werState = werKey.GetValue("Disabled") is int value && value != 0 ? "disabled" : "enabled";
                Logger.Info("Windows Error Reporting is " + werState + ".");

                using var dumpsKey = werKey.OpenSubKey(DumpsKey, false);
                if (dumpsKey == null)
                {
                    return false;
                }

                using var goPxlServiceKey = dumpsKey.OpenSubKey(GoPxLServiceKey, false);
                if (goPxlServiceKey == null)
                {
                    return false;
                }
            }
            catch(Exception e)
            {
                Logger.Error(e, "Error in registry operations for Windows Error Reporting.");
                return false;
            }

            return true;
        }

        #endregion

        #region Private

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        [DllImport("wer.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern int WerAddExcludedApplication([MarshalAs(UnmanagedType.LPWStr)] string pwzExeName, bool bAllUsers);

        private const string WerKey = "SOFTWARE\\Microsoft\\Windows\\Windows Error Reporting";
        private const string DumpsKey = "LocalDumps";

        private const string GoPxLServiceKey = "GoPxLService.exe";

        private readonly string _instancesFolder;

        /// <summary>
        /// Calls WerAddExcludedApplication for GoPxLService.exe for all users on every call. It
        /// then writes DumpType 1, the instances folder and a DumpCount of 10 into a new service
        /// subkey. If that subkey already exists, nothing is written.
        /// </summary>
        private void CreateGoPxLServiceDumpSettings(RegistryKey dumpsSubKey)
        {
            WerAddExcludedApplication(GoPxLServiceKey, true);
            const int dumpTypeDump = 1;
            const int dumpCountDefault = 10;

            if (dumpsSubKey?.OpenSubKey(GoPxLServiceKey,
                                        RegistryKeyPermissionCheck.ReadWriteSubTree,
                                        RegistryRights.FullControl) == null)
            {
                using var goPxLServiceSubKey = dumpsSubKey?.CreateSubKey(GoPxLServiceKey,
                                                                   RegistryKeyPermissionCheck.ReadWriteSubTree);
                goPxLServiceSubKey?.SetValue("DumpType", dumpTypeDump);
                goPxLServiceSubKey?.SetValue("DumpFolder", _instancesFolder);
                goPxLServiceSubKey?.SetValue("DumpCount", dumpCountDefault);

                Logger.Info("Created GoPxLService specific registry settings for crash dumps.");
            }
        }
        #endregion
    }
}
