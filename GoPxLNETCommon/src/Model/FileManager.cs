/*
 * Manages the on-disk layout for a GoPxL service and manager. Create resolves folder paths into
 * static fields, and every path getter, permission helper and emulation routine reads those fields
 * afterwards, so Create has to run first. When running as admin, the permission helpers widen
 * access rules to full control, and the IsAdmin checks ask whether the current user lacks a
 * full-control rule. These helpers share one lock object. CreateDiagnosticFile gathers instances,
 * logs, manager files and event log entries into a temp folder and zips them.
 * PrepareEmulationInstance turns an unpacked support file into an emulation instance: it reads
 * config.json, copies host files and bundled resources, builds kVirtual\<serial> folders for the
 * host and each remote sensor, and reads the app type and workspace devices to decide on warnings
 * or errors.
 */
using System.Security.AccessControl;
using Microsoft.Win32;
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Xml.Serialization;
using ICSharpCode.SharpZipLib.Tar;
using NLog;

namespace GoPxLNETCommon.Model
{
    /// <summary>
    /// Singleton whose state is all static. Create is the only instance method and is reached
    /// through Instance; the getters and helpers are called on the type directly.
    /// </summary>
    public class FileManager
    {
        /// <summary>
        /// Created eagerly. The private constructor keeps this the only instance.
        /// </summary>
        private static readonly FileManager _instance = new FileManager();
        /// <summary>
        /// When true, failures are only logged and no MessageBox is shown. Create sets it, and
        /// EnsureExists and CreateDiagnosticFile read it. It is public, so callers can change it
        /// after Create.
        /// </summary>
        public static bool IsSilent = false;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set by Create. When false, AllowAllFilesForUser, AllowForUser,
        /// AllowAdminDirectoriesForUser and AllowDirectoryForUser return at once without touching
        /// any ACL.
        /// </summary>
        private static bool _isAdmin;

        /// <summary>
        /// The folder fields are filled in order by Create and stay null until then. An early
        /// return in Create leaves every later field null, so their getters return null too.
        /// </summary>
        private static string _serviceFolder;
        private static string _instancesFolder;
        private static string _managerFolder;
        private static string _faultyFolder;
        private static string _binariesFolder;
        private static string _emulationFolder;
        private static string _emulationInstancesFolder;
        private static string _resFolder;
        private static string _webFolder;
        private static string _localeFolder;
        /// <summary>
        /// Identity captured by Create. IsAdminFile and IsAdminDirectory test each rule's account
        /// name against this principal's roles.
        /// </summary>
        private static WindowsPrincipal _currentUser;

        /// <summary>
        /// Held by EnsureExists, the ACL helpers and HasAdminFiles. C# lock is reentrant for the
        /// same thread, so HasAdminFiles and AllowAllFilesForUser can call other locking methods
        /// while already holding it.
        /// </summary>
        private static readonly object _fileOperationLock = new object();

        public static FileManager Instance
        {
            get { return _instance; }
        }

        private FileManager()
        {
        }

        /// <summary>
        /// Builds the folder tree under EVDARIA in CommonApplicationData, or under path if given.
        /// Each folder step depends on the one before, so a failed EnsureExists returns early and
        /// leaves every later folder field null. The resource, web and locale folders are resolved
        /// only after all folders exist.
        /// </summary>
        public void Create(bool admin, string path=null, bool silent=false)
        {
            _isAdmin = admin;
            IsSilent = silent;

            string baseFolder;
            // With no path the base is CommonApplicationData plus \EVDARIA; a given path is used
            // as is, with no suffix added.
            if (path == null)
                baseFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\EVDARIA";
            else
                baseFolder = path;

            if (!EnsureExists(baseFolder)) return;

            _serviceFolder = baseFolder + "\\GoPxLService";
            if (!EnsureExists(_serviceFolder)) return;
            _instancesFolder = _serviceFolder + "\\Instances";
            // The results for Instances and Instances.faulty are ignored. A failure there is
            // logged, and shown unless silent, but Create still goes on.
            EnsureExists(_instancesFolder);

            _faultyFolder = _serviceFolder + "\\Instances.faulty";
            EnsureExists(_faultyFolder);
            // The Hidden flag is OR-ed into the current attributes, so existing flags stay. If the
            // faulty folder could not be created, GetAttributes throws out of Create.
            File.SetAttributes(_faultyFolder, File.GetAttributes(_faultyFolder) | FileAttributes.Hidden);

            _managerFolder = baseFolder + "\\GoPxLManager";
            if (!EnsureExists(_managerFolder)) return;

            // Emulation folders live under the user temp folder, not under baseFolder, so the path
            // argument does not move them. GetTempFolder creates %TEMP%\EVDARIA first.
            _emulationFolder = GetTempFolder() + "\\GoPxLEmulation";
            EnsureExists(_emulationFolder);
            _emulationInstancesFolder = _emulationFolder + "\\Instances";
            EnsureExists(_emulationInstancesFolder);

            // The binaries folder is wherever the executing assembly was loaded from, independent
            // of baseFolder.
            _binariesFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Resources sit two levels above the binaries folder. For example, C:\App\bin\x64 has
            // parent C:\App\bin, whose parent C:\App gives C:\App\res. Web and locale folders are
            // subfolders of it.
            _resFolder = Directory.GetParent(Directory.GetParent(_binariesFolder).FullName).FullName + "\\res";
            _webFolder = _resFolder + "\\web";
            _localeFolder = _resFolder + "\\locale";
            // Captured last, so an early return above leaves it null.
            _currentUser = new WindowsPrincipal(WindowsIdentity.GetCurrent());
        }


        public static string BinariesFolder()
        {
            return _binariesFolder;
        }

        public static string ServiceFolder()
        {
            return _serviceFolder;
        }

        public static string ManagerFolder()
        {
            return _managerFolder;
        }

        public static string InstancesFolder()
        {
            return _instancesFolder;
        }

        /// <summary>
        /// Builds the path only and does not create it. For example, instances folder X and
        /// ApplicationId A give X\A; InstancesFolder must already be set.
        /// </summary>
        public static string InstanceFolder(Instance instance)
        {
            return InstancesFolder() + "\\" + instance.AppConfig.ApplicationId;
        }

        /// <summary>
        /// The user subfolder of the instance folder. Like the instance folder, it is not created
        /// here.
        /// </summary>
        public static string UserFolder(Instance instance)
        {
            return InstanceFolder(instance) + "\\user";
        }

        public static string FaultyFolder()
        {
            return _faultyFolder;
        }

        public static string EmulationFolder()
        {
            return _emulationFolder;
        }

        public static string EmulationInstancesFolder()
        {
            return _emulationInstancesFolder;
        }

        public static string ResourcesFolder()
        {
            return _resFolder;
        }

        /// <summary>
        /// Same naming as InstanceFolder, but under the emulation instances folder in temp.
        /// </summary>
        public static string EmulationInstanceFolder(Instance instance)
        {
            return EmulationInstancesFolder() + "\\" + instance.AppConfig.ApplicationId;
        }

        public static string EmulationUserFolder(Instance instance)
        {
            return EmulationInstanceFolder(instance) + "\\user";
        }

        /// <summary>
        /// Exposes the shared lock so callers can serialize their own file work with this class's
        /// locked methods.
        /// </summary>
        public static object FileOperationLock()
        {
            return _fileOperationLock;
        }



        // File functions


        public static string BrowseFile(string title)
        {
            // The filter and default extension limit the dialog to .gpsup support files.
            OpenFileDialog dlg = new OpenFileDialog
            {
                Title = title,
                FileName = "",
                DefaultExt = ".gpsup",
                Filter = "Support files (.gpsup)|*.gpsup"
            };

            // Show open file dialog box
            bool? result = dlg.ShowDialog();

            // Process open file dialog box results
            if (result == true)
            {
                return dlg.FileName;
            }

            // Empty when the dialog is cancelled or closed, because ShowDialog then returns false
            // or null.
            return "";
        }

        /// <summary>
        /// Creates %TEMP%\EVDARIA on demand. GetTempPath ends with a separator, so no extra
        /// backslash is added here.
        /// </summary>
        public static string GetTempFolder()
        {
            string sysTempFolder = Path.GetTempPath();
            string gopxlTempFolder = sysTempFolder + "EVDARIA";
            if (!Directory.Exists(gopxlTempFolder))
            {
                Directory.CreateDirectory(gopxlTempFolder);
            }

            return gopxlTempFolder;
        }

        /// <summary>
        /// Returns true when the folder already exists or was created; CreateDirectory also creates
        /// missing parents. Returns false after the error is logged and, unless IsSilent, shown. It
        /// runs under the shared lock, so the check and the create are not interleaved with other
        /// locked file work.
        /// </summary>
        public static bool EnsureExists(string folder)
        {
            lock (_fileOperationLock)
            {
                Logger.Debug("Checking existence of folder " + folder + ".");
                if (!Directory.Exists(folder))
                {
                    try
                    {
                        Directory.CreateDirectory(folder);
                    }
                    catch (Exception ex)
                    {
                        // This probably means running the service as administrator
                        // (it fails with msi installer)
                        Logger.Error(ex, "Directory " + folder + " creating failed.");
                        if (!IsSilent) MessageBox.Show(ex.Message, "Error");
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Errors from the string overload are logged and never rethrown. A
        /// DirectoryNotFoundException comes from enumerating an instance folder that no longer
        /// exists.
        /// </summary>
        public static void AllowAllFilesForUser(Instance instance)
        {
            string folder = InstanceFolder(instance);
            try
            {
                AllowAllFilesForUser(folder);
            }
            catch (DirectoryNotFoundException)
            {
                // When trying to change access rights of an instance, which folder might have been deleted.
                Logger.Warn("Folder " + folder + " not found for instance " + instance.AppConfig.Title +
                            " " + instance.AppConfig.ApplicationId + " when trying to change access rights.");
            }
            catch (Exception ex)
            {
                // If instance is faulty, no permissions to change them, don't try to start it.
                Logger.Error(ex, "Failed to change access rights for instance " + instance.AppConfig.Title +
                                 " " + instance.AppConfig.ApplicationId + ".");
            }
        }

        /// <summary>
        /// Order is the root folder, then every subfolder, then every file, all recursive. The
        /// enumeration is not guarded, so a missing folder throws to the caller, while the per-item
        /// ACL helpers catch their own failures. Does nothing when not admin.
        /// </summary>
        public static void AllowAllFilesForUser(string folder)
        {
            if (!_isAdmin) return;

            lock (_fileOperationLock)
            {
                // Can be used to allow user to remove directories if they are owned by admin.
                // Otherwise FileSecurity will fail to change user access control group.
                AllowDirectoryForUser(folder);
                foreach (string dir in Directory.GetDirectories(folder, "*.*", SearchOption.AllDirectories))
                {
                    AllowDirectoryForUser(dir);
                }

                foreach (string file in Directory.GetFiles(folder, "*.*", SearchOption.AllDirectories))
                {
                    AllowForUser(file);
                }
            }
        }

        /// <summary>
        /// Works per rule, explicit and inherited. Any exception is logged as a warning without its
        /// details, and the remaining rules for that file are skipped.
        /// </summary>
        public static void AllowForUser(string file)
        {
            if (!_isAdmin) return;

            lock (_fileOperationLock)
            {
                try
                {
                    // Get a file's ACL
                    FileSecurity fSecurity = File.GetAccessControl(file);

                    // Get the collection of authorization rules that apply to the file.
                    AuthorizationRuleCollection rules =
                        fSecurity.GetAccessRules(true, true, typeof(NTAccount));

                    // A rule whose rights are anything other than exactly FullControl is replaced.
                    // SetAccessRule swaps that identity's allow rules for a FullControl allow, and
                    // the ACL is written at once. For example, Users with ReadAndExecute becomes
                    // Users with FullControl, while a rule already at FullControl is left alone.
                    foreach (FileSystemAccessRule rule in rules)
                    {
                        // If permissions are changed for existing files
                        if (rule.FileSystemRights != FileSystemRights.FullControl)
                        {
                            // Set the new focused access rule.
                            fSecurity.SetAccessRule(new FileSystemAccessRule(
                                rule.IdentityReference,
                                FileSystemRights.FullControl,
                                AccessControlType.Allow));

                            // Write changes to the file
                            File.SetAccessControl(file, fSecurity);

                            Logger.Debug("Access rights changed for " + file + ".");
                        }
                    }
                }
                catch (Exception)
                {
                    Logger.Warn("Failed to change access rights for " + file + ".");
                }
            }
        }

        /// <summary>
        /// Covers only these four top folders, not their contents. Each call logs its own failure,
        /// so one failure does not stop the others.
        /// </summary>
        public static void AllowAdminDirectoriesForUser()
        {
            if (!_isAdmin) return;

            // Allows service to get instance info to version table.
            AllowDirectoryForUser(_serviceFolder);
            // Allows service to create and remove instances. Also, customer configurations have to be updated there.
            AllowDirectoryForUser(_instancesFolder);
            // Allows users to view faulty instances.
            AllowDirectoryForUser(_faultyFolder);
            // Allows service to access computer's port list and other common manager information.
            AllowDirectoryForUser(_managerFolder);
        }

        /// <summary>
        /// Same rule rewrite as AllowForUser, but the new rule carries ContainerInherit and
        /// ObjectInherit. Subfolders and files created later under the directory therefore inherit
        /// full control.
        /// </summary>
        public static void AllowDirectoryForUser(string directory)
        {
            if (!_isAdmin) return;

            lock (_fileOperationLock)
            {
                try
                {
                    DirectorySecurity dSecurity = Directory.GetAccessControl(directory);
                    AuthorizationRuleCollection rules = dSecurity.GetAccessRules(true, true, typeof(NTAccount));

                    foreach (FileSystemAccessRule rule in rules)
                    {
                        if (rule.FileSystemRights != FileSystemRights.FullControl)
                        {
                            // Allow user to delete and write
                            FileSystemAccessRule newRule = new FileSystemAccessRule(rule.IdentityReference,
                                FileSystemRights.FullControl,
                                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                PropagationFlags.None,
                                AccessControlType.Allow);

                            dSecurity.SetAccessRule(newRule);

                            Directory.SetAccessControl(directory, dSecurity);

                            Logger.Debug("Access rights changed for " + directory + ".");
                        }
                    }
                }
                catch (Exception)
                {
                    Logger.Warn("Failed to change access rights for " + directory + ".");
                }
            }
        }

        /// <summary>
        /// Returns false as soon as a rule grants FullControl to an account the current user is in
        /// the role of. It returns true otherwise, including when no such rule exists and when
        /// reading the ACL throws (logged as an error). Example: rules Administrators FullControl
        /// and Users Read, checked for a user who is only in Users, give true.
        /// </summary>
        public static bool IsAdminFile(string file)
        {
            lock (_fileOperationLock)
            {
                try
                {
                    // Get a file's ACL
                    FileSecurity fSecurity = File.GetAccessControl(file);

                    // Get the collection of authorization rules that apply to the file.
                    AuthorizationRuleCollection rules =
                        fSecurity.GetAccessRules(true, true, typeof(NTAccount));

                    foreach (FileSystemAccessRule rule in rules)
                    {
                        if (_currentUser.IsInRole(rule.IdentityReference.Value) &&
                            rule.FileSystemRights == FileSystemRights.FullControl)
                        {
                            return false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to check access rights for " + file + ".");
                }
            }

            return true;
        }

        /// <summary>
        /// Same test as IsAdminFile, applied to a directory ACL. A folder that does not exist makes
        /// GetAccessControl throw, so the result is true.
        /// </summary>
        public static bool IsAdminDirectory(string folder)
        {
            lock (_fileOperationLock)
            {
                try
                {
                    DirectorySecurity dSecurity = Directory.GetAccessControl(folder);
                    // Get the collection of authorization rules that apply to the file.
                    AuthorizationRuleCollection rules = dSecurity.GetAccessRules(true, true, typeof(NTAccount));

                    foreach (FileSystemAccessRule rule in rules)
                    {
                        if (_currentUser.IsInRole(rule.IdentityReference.Value) &&
                            rule.FileSystemRights == FileSystemRights.FullControl)
                        {
                            return false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to check access rights for " + folder + ".");
                }
            }

            return true;
        }

        /// <summary>
        /// Stops at the first hit, checking the root, then subdirectories, then files. A missing
        /// folder is reported as true by the root check, before any enumeration can throw. An empty
        /// folder whose root is not admin gives false.
        /// </summary>
        public static bool HasAdminFiles(string folder)
        {
            lock (_fileOperationLock)
            {
                Logger.Debug("Checking if folder " + folder + " has admin files.");
                // Can be used to allow user to remove directories if they are owned by admin.
                // Otherwise FileSecurity will fail to change user access control group.
                if (IsAdminDirectory(folder))
                {
                    return true;
                }

                foreach (string dir in Directory.GetDirectories(folder, "*.*", SearchOption.AllDirectories))
                {
                    if (IsAdminDirectory(dir))
                    {
                        return true;
                    }
                }

                foreach (string file in Directory.GetFiles(folder, "*.*", SearchOption.AllDirectories))
                {
                    if (IsAdminFile(file))
                    {
                        return true;
                    }
                }
            }

            return false;
        }



        // Support


        public static void CreateDiagnosticFile(string targetFolder)
        {
            // Builds %TEMP%\EVDARIA\Diagnostic from scratch and zips it into targetFolder.
            // Deleting any old Diagnostic folder first keeps files from earlier runs out of the
            // archive.
            string diaTargetFolder = "";
            try
            {
                string sysTempFolder = Path.GetTempPath();
                string gopxlTempFolder = sysTempFolder + "\\EVDARIA";
                if (!Directory.Exists(gopxlTempFolder))
                {
                    Directory.CreateDirectory(gopxlTempFolder);
                }

                // Assigned before any copy. A failure in a later copy still leaves it set, so the
                // method goes on and zips whatever was copied; it stays empty only when creating
                // the temp folders fails.
                diaTargetFolder = gopxlTempFolder + "\\Diagnostic";
                if (Directory.Exists(diaTargetFolder))
                {
                    Directory.Delete(diaTargetFolder, true);
                }
                Directory.CreateDirectory(diaTargetFolder);

                string diaInstancesFolder = diaTargetFolder + "\\Instances";
                Directory.CreateDirectory(diaInstancesFolder);
                // CopyFiles copies recursively with overwrite and logs per-file failures, but a
                // missing source folder throws here and ends this copy block.
                CopyFiles(_instancesFolder, diaInstancesFolder);

                string logFolder = BinariesFolder() + "\\Logs";
                string diaLogsFolder = diaTargetFolder + "\\Logs";
                Directory.CreateDirectory(diaLogsFolder);
                CopyFiles(logFolder, diaLogsFolder);

                string diaManagerFolder = diaTargetFolder + "\\GoPxLManager";
                Directory.CreateDirectory(diaManagerFolder);
                CopyFiles(_managerFolder, diaManagerFolder);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to copy files for diagnostic file.");
            }

            // Only an empty target folder aborts. Partial copies still get a manifest and an
            // archive.
            if (string.IsNullOrEmpty(diaTargetFolder))
            {
                if (!IsSilent) MessageBox.Show("Failed to copy files for diagnostic file.", "Error");
                return;
            }

            string supportItems;
            try
            {
                string events = "";
                // Reads every entry of the GoPxLService event log as one line of time and message.
                // When that throws InvalidOperationException, it is logged at Info level only, and
                // events is left out of the manifest items.
                using (System.Diagnostics.EventLog eventLog = new System.Diagnostics.EventLog("GoPxLService"))
                {
                    for (int i = 0; i < eventLog.Entries.Count; i++)
                    {
                        System.Diagnostics.EventLogEntry entry = eventLog.Entries[i];
                        events += string.Format("{0} {1}{2}", entry.TimeGenerated, entry.Message, Environment.NewLine);
                    }
                }

                File.WriteAllText(diaTargetFolder + "\\events.txt", events);

                // Semicolon-separated list of the parts recorded in the manifest; events is listed
                // only when the log was read and written.
                supportItems = "instances;logs;managerfiles;events";
            }
            catch (InvalidOperationException ex)
            {
                Logger.Info(ex, "No Windows events available for support file.");
                supportItems = "instances;logs;managerfiles";
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "No Windows events available for support file.");
                supportItems = "instances;logs;managerfiles";
            }

            try
            {
                // A manifest failure is logged but does not stop the archive.
                SupportFile supportFile = new SupportFile(diaTargetFolder + "\\support_manifest.xml", supportItems);
                supportFile.SaveToXml();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to create manifest file for diagnostic file.");
            }

            try
            {
                // The archive name carries the local time to the second, for example
                // GoPxL_Manager_<yyyyMMdd.HHmmss>_diagnostic.zip inside targetFolder.
                string archiveName = targetFolder + "\\GoPxL_Manager_" + DateTime.Now.ToString("yyyyMMdd.HHmmss") +
                                     "_diagnostic.zip";
                System.IO.Compression.ZipFile.CreateFromDirectory(diaTargetFolder, archiveName);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to create diagnostic file.");
                if (!IsSilent) MessageBox.Show("Failed to create diagnostic file.", "Error");
            }

            // The temp folder is removed whether or not the zip succeeded.
            try
            {
                // Delete temporary diagnostic folder
                Directory.Delete(diaTargetFolder, true);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to delete temporary folder for diagnostic file.");
            }
        }

        /// <summary>
        /// Extracts the whole tar into targetFolder and returns false on any exception after
        /// logging it. oldFile becomes true only when a TarException message is exactly "Header
        /// checksum is invalid"; every other failure leaves it false.
        /// </summary>
        public static bool ExtractTarFile(string sourceFile, string targetFolder, out bool oldFile)
        {
            bool res = true;
            oldFile = false;
            try
            {
                using (Stream inStream = File.OpenRead(sourceFile))
                {
                    TarArchive tarArchive = TarArchive.CreateInputTarArchive(inStream, null);
                    tarArchive.ExtractContents(targetFolder);
                    tarArchive.Close();
                }
            }

            catch (TarException ex)
            {
                oldFile = (ex.Message == "Header checksum is invalid");
                Logger.Error(ex, "Failed to extract file " + sourceFile + " to " + targetFolder + ".");
                res = false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to extract file " + sourceFile + " to " + targetFolder + ".");
                res = false;
            }

            return res;
        }



        // Emulator


        public static bool ClearFolder(string folder)
        {
            // Deletes the folder recursively. A folder that is already gone counts as success with
            // a warning; false comes only from a delete that throws.
            bool res = true;
            if (Directory.Exists(folder))
            {
                try
                {
                    Directory.Delete(folder, true);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to remove folder " + folder + ".");
                    res = false;
                }
            }
            else
            {
                Logger.Warn("Folder " + folder + " does not exist anymore.");
            }

            return res;
        }

        public static void ClearEmulationInstances()
        {
            // Each subfolder is cleared and the results are ignored. Files lying directly in the
            // emulation instances folder are not touched, and a missing or unset folder makes
            // GetDirectories throw.
            var folders = Directory.GetDirectories(FileManager.EmulationInstancesFolder(), "*");
            foreach (string folder in folders)
            {
                ClearFolder(folder);
            }
        }

        /// <summary>
        /// sourceFolder must end with a separator, because subpaths such as support\host are
        /// appended directly. errorDescription is set only for config.json problems and smart
        /// cameras; the other false returns only log. A true result can still carry a warning.
        /// </summary>
        public static bool PrepareEmulationInstance(string sourceFolder, ref string description, ref string appType, ref string appId, 
                                                    ref System.Collections.Generic.HashSet<string> virtualSensors, ref System.Version version,
                                                    ref string errorDescription, ref string warning, ref bool missingRemoteSensorData)
        {
            // Check if file is supported
            if (!FindSupportFileInfo(sourceFolder, ref version, ref appId, ref description, ref errorDescription))
            {
                return false;
            }

            string diaHostFolder = sourceFolder + "support\\host";
            try
            {
                CopyFiles(diaHostFolder, sourceFolder);
                if (!CopyResources(sourceFolder))
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to copy emulation instance files from " + diaHostFolder + " to " + sourceFolder + ".");
                return false;
            }

            // Host also has a virtual node, but for host kVirtual contains all virtual devices
            string diaVirtualFolder = sourceFolder + "kVirtual";
            if (!EnsureExists(diaVirtualFolder))
            {
                return false;
            }
            string serialNumber = "";
            CopyVirtualNode(new DirectoryInfo(sourceFolder), diaVirtualFolder, out serialNumber);
            if (!string.IsNullOrEmpty(serialNumber))
            {
                virtualSensors.Add(serialNumber);
            }

            string diaSupFolder = sourceFolder + "support\\";
            if (!Directory.Exists(diaSupFolder))
            {
                Logger.Error("Support folder " + diaSupFolder + " for emulation instance does not exist.");
                return false;
            }

            // Use report folder for getting application type 
            string diaReportFolder = diaSupFolder + "nodeReport\\";
            if (!Directory.Exists(diaReportFolder))
            {
                Logger.Error("Report folder " + diaReportFolder + " for emulation instance does not exist.");
                return false;
            }
            // The app type comes from support\nodeReport\Info.txt and drives the warning and GDK
            // decisions below.
            if (!FindAppType(diaReportFolder, ref appType))
            {
                Logger.Error("Did not find app type for emulation instance.");
                return false;
            }

            // Figure out how many sensors are expected to be found from this support file
            // and which "kVirtual" nodes have remote sensors connected.
            var devices = new System.Collections.Generic.List<Device>();
            // A false result only means no device info was found. devices may stay empty, which
            // the version check below tolerates.
            bool foundDeviceInfo = FindDeviceInfo(sourceFolder, ref devices);

            // Information about remote sensors is available only starting with file version 1.3.46.
            if (version.Major == 1 && version.Minor == 3 && version.Build < 46)
            {
                // && binds before ||, so this warns when there are more devices than one, or
                // exactly one device with app type GoPxL Service or GoMax Firmware. Example:
                // 1.3.40 with two devices warns; 1.3.40 Gocator Sensor Firmware with one device
                // does not.
                if (devices.Count > 1 || (appType == "GoPxL Service" || appType == "GoMax Firmware") && devices.Count == 1)
                {
                    warning = "The version of the support file captured does not contain information necessary to support remote sensors." +
                            Environment.NewLine + "GoPxL Emulator will show the remote sensors as disconnected.";
                }
                if (!foundDeviceInfo)
                {
                    Logger.Warn("Ignoring previous warnings and trying to start the emulator.");
                }
                // Only major 1, minor 3, build below 46 returns here, skipping the smart cam and
                // GDK steps. Other versions, including 1.2.x, continue below.
                return true;
            }

            // Smart cam systems are reported as one device, so can't check correctness properly.
            foreach (var device in devices)
            {
                // One smart cam device fails the whole preparation with a user-facing
                // errorDescription.
                if (device.IsSmartCam())
                {
                    errorDescription = "Emulating smart camera systems is not supported in this GoPxL Emulator version.";
                    return false;
                }
            }

            string diaGdkFolder = diaSupFolder + "gdk\\";
            if (!Directory.Exists(diaGdkFolder))
            {
                // Devices are shared by multiple applications, so accept not having remote sensors with applications, which don't (should not) support them.
                if (appType == "Gocator Sensor Firmware")
                {
                    Logger.Error("GDK folder " + diaGdkFolder + " for emulation instance does not exist.");
                    return false;
                }
                else
                {
                    Logger.Info("Did not find GDK folder " + diaGdkFolder + " for " + appType + " type emulation instance.");
                    return true;
                }
            }

            // Reset only here, so every earlier return leaves the caller's value as it was passed
            // in.
            missingRemoteSensorData = false;
            DirectoryInfo diGdkFolder = new DirectoryInfo(diaGdkFolder);
            DirectoryInfo[] possibleEngineTypes = diGdkFolder.GetDirectories();
            if (possibleEngineTypes.Length == 0)
            {
                Logger.Warn("GDK folder " + diaGdkFolder + " exists but contains no engine subfolders. Emulated sensors will be offline.");
                missingRemoteSensorData = true;
            }

            // Expected layout is gdk\<engine>\<scanner>\<sensor>, each sensor with user\Id.xml and
            // system\HardwareConfig.xml. The flag is set for an empty gdk folder, a scanner with
            // no sensor folders, or a sensor missing either file; an engine folder with no
            // scanners sets nothing.
            foreach (DirectoryInfo engineType in possibleEngineTypes)
            {
                DirectoryInfo[] possibleScanners = engineType.GetDirectories();
                foreach (DirectoryInfo possibleScanner in possibleScanners)
                {
                    DirectoryInfo[] possibleSensors = possibleScanner.GetDirectories();
                    if (possibleSensors.Length == 0)
                    {
                        Logger.Warn("Scanner folder " + possibleScanner.FullName + " contains no sensor subfolders. Emulated sensors belonging to this scanner will be offline.");
                        missingRemoteSensorData = true;
                    }

                    foreach (DirectoryInfo possibleVirtualNode in possibleSensors)
                    {
                        string possibleVirtualNodeIdXmlPath = Path.Combine(possibleVirtualNode.FullName, "user", "Id.xml");
                        string possibleVirtualNodeHardwareConfigXmlPath = Path.Combine(possibleVirtualNode.FullName, "system", "HardwareConfig.xml");
                        if (!File.Exists(possibleVirtualNodeIdXmlPath) || !File.Exists(possibleVirtualNodeHardwareConfigXmlPath))
                        {
                            Logger.Warn("Remote sensor folder " + possibleVirtualNode.Name + " is missing required files " +
                                        string.Format("(Id.xml exists: {0}, HardwareConfig.xml exists: {1}). ", File.Exists(possibleVirtualNodeIdXmlPath), File.Exists(possibleVirtualNodeHardwareConfigXmlPath)) +
                                        "This sensor will be offline.");
                            missingRemoteSensorData = true;
                            continue;
                        }

                        // This is not meant for host.
                        string serialNo = "";
                        // A copy failure only warns. A serial that was read but failed a later
                        // step is still added, while an invalid serial was cleared by
                        // CopyVirtualNode and is not added.
                        if (!CopyVirtualNode(possibleVirtualNode, diaVirtualFolder, out serialNo))
                        {
                            Logger.Warn("Failed to copy virtual node for emulation.");
                        }
                        if (!string.IsNullOrEmpty(serialNo))
                        {
                            virtualSensors.Add(serialNo);
                        }
                    }

                }
            }

            if (missingRemoteSensorData)
            {
                warning = "The support file is missing remote sensor data. " + Environment.NewLine +
                          "GoPxL Emulator will show the affected remote sensors as disconnected.";
            }

            return true;
        }

        /// <summary>
        /// Examples: 1.2.9 and 1.3.45 are too old; 1.3.46, 1.4.0 and 2.0 are not, and neither is
        /// any version with major 0.
        /// </summary>
        public static bool IsTooOldSupportFile(Version version)
        {
            return (version.Major == 1 && version.Minor <= 2) ||
                   (version.Major == 1 && version.Minor == 3 && version.Build < 46);
        }


        // Functions


        public static FileSize GetFileSize(string file)
        {
            // Buckets use strict greater-than. For example, 1024 bytes gives Byte, 1025 gives
            // Kilo, 150 MiB gives Hundreds, and exactly 1 GiB still gives Hundreds. A missing or
            // unreadable file is logged and reported as Byte.
            try
            {
                long size = new FileInfo(file).Length;

                if (size > GigabyteSize)
                {
                    return FileSize.Giga;
                }
                if (size > HundredMegabyteSize)
                {
                    return FileSize.Hundreds;
                }
                if (size > MegabyteSize)
                {
                    return FileSize.Mega;
                }
                if (size > KilobyteSize)
                {
                    return FileSize.Kilo;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed get file size for " + file);
            }

            return FileSize.Byte;
        }

        // Return null, if file was not found
        public static string ReadVersion()
        {
            // Null only when AppInfo.xml is absent. A file that exists but fails to deserialize
            // throws to the caller.
            string file = _resFolder + "\\AppInfo.xml";
            if (!File.Exists(file))
            {
                return null;
            }

            // XmlSerializer expects a root AppInfo element with child elements named like its
            // properties. It only needs ProductionVersion to return a result.
            XmlSerializer serializer = new XmlSerializer(typeof(AppInfo));

            AppInfo info;
            using (XmlReader reader = XmlReader.Create(file))
            {
                info = (AppInfo)serializer.Deserialize(reader);
            }

            return info.ProductionVersion;
        }

        /// <summary>
        /// Directories are created first, so every File.Copy target folder exists, and files
        /// overwrite same-named targets. Target paths come from replacing the source text with the
        /// target text in each path. Per-file failures are logged and skipped, but enumeration
        /// errors, such as a missing source, propagate.
        /// </summary>
        private static void CopyFiles(string source, string target)
        {
            //Now Create all of the directories
            foreach (string dirPath in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(dirPath.Replace(source, target));
            }

            //Copy all the files & Replaces any files with the same name
            foreach (string newPath in Directory.GetFiles(source, "*.*", SearchOption.AllDirectories))
            {
                try
                {
                    File.Copy(newPath, newPath.Replace(source, target), true);
                }
                catch (IOException e)
                {
                    // IO failures on InternalLog.txt are logged at debug level only; all others at
                    // error level.
                    if (Path.GetFileName(newPath) == "InternalLog.txt")
                    {
                        Logger.Debug("Failed to copy " + newPath + ".");
                    }
                    else
                    {
                        Logger.Error(e, "Failed to copy " + newPath + ".");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to copy " + newPath + ".");
                }
            }
        }

        private static bool CopyVirtualNode(DirectoryInfo folder, string virtualFolder, out string serialNumber)
        {
            serialNumber = "";
            if (!FindSerialNumber(folder, ref serialNumber))
            {
                return false;
            }

            string targetFolder = virtualFolder + "\\" + serialNumber + "\\";
            // Example: serial ..\x resolves outside kVirtual and is rejected; a serial of .
            // resolves to kVirtual itself and fails the length check.
            if (!IsSubfolderOf(virtualFolder, targetFolder))
            {
                Logger.Error(string.Format("SerialNumber {0} from remote sensor folder {1} is not a valid folder name.", serialNumber, folder));
                serialNumber = "";
                return false;
            }
            if (!EnsureExists(targetFolder))
            {
                return false;
            }

            try
            {
                CopyFiles(folder.FullName, targetFolder);
                if (!CopyResources(targetFolder))
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to copy virtual device files from " + folder.FullName + " to " + targetFolder + ".");
                return false;
            }

            // Remove kVirtual - not meant for emulation.
            string deeperVirtualFolder = targetFolder + "kVirtual\\";
            // When copying the host, the source contains kVirtual itself, so a nested kVirtual
            // lands in the target; it is deleted here.
            if (Directory.Exists(deeperVirtualFolder))
            {
                Directory.Delete(deeperVirtualFolder, true);
            }

            // An existing app config is kept and only edited. A missing one is created first, so
            // SetAutoPort and EnableLogging always have a file to edit.
            string diaLocalAppCfg = targetFolder + "user\\" + StudioAppCfg.AppCfgFile;
            if (!File.Exists(diaLocalAppCfg))
            {
                StudioAppCfg.CreateAppCfg(diaLocalAppCfg);
            }
            StudioAppCfg.SetAutoPort(diaLocalAppCfg);
            StudioAppCfg.EnableLogging(diaLocalAppCfg);

            return true;
        }

        /// <summary>
        /// Both paths are normalized with one trailing separator, so C:\a\kVirtualX is not treated
        /// as inside C:\a\kVirtual. The comparison ignores case, and any path error gives false.
        /// </summary>
        private static bool IsSubfolderOf(string baseFolder, string path)
        {
            try
            {
                string fullBase = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
                                  Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
                                  Path.DirectorySeparatorChar;
                return fullPath.Length > fullBase.Length &&
                       fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Takes the inner XML of the first SerialNumber element anywhere in Id.xml. A missing file
        /// or empty value gives false with an error log, while XML load errors are not caught here.
        /// </summary>
        private static bool FindSerialNumber(DirectoryInfo folder, ref string serialNumber)
        {
            string idFile = folder.FullName + "\\user\\Id.xml";
            if (File.Exists(idFile))
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.Load(idFile);
                XmlNodeList nodes = xmlDocument.GetElementsByTagName("SerialNumber");
                if (nodes.Count > 0)
                {
                    serialNumber = nodes[0].InnerXml;
                }
                if (string.IsNullOrEmpty(serialNumber))
                {
                    Logger.Error(string.Format("Did not find SerialNumber from Id.xml in remote sensor folder {0}.", folder));
                    return false;
                }
            }
            else
            {
                Logger.Error(string.Format("Did not find Id.xml file from remote sensor folder {0}.", folder));
                return false;
            }

            return true;        
        }



        /// <summary>
        /// productionBuildVersion is required and parsed by System.Version, which needs at least
        /// major.minor. A missing key or bad text lands in the catch, which sets errorDescription
        /// and returns false. description and appId are read with TryGetProperty, so their absence
        /// does not fail.
        /// </summary>
        private static bool FindSupportFileInfo(string sourceFolder, ref Version version, ref string appId, ref string description, 
                                                ref string errorDescription)
        {
            string supFileConfigJson = sourceFolder + "config.json";
            if (File.Exists(supFileConfigJson))
            {
                string json = File.ReadAllText(supFileConfigJson);
                try
                {
                    JsonDocument doc = JsonDocument.Parse(json);
                    version = new Version(doc.RootElement.GetProperty("productionBuildVersion").ToString());
                    doc.RootElement.TryGetProperty("description", out JsonElement desc);
                    description = desc.ToString();
                    doc.RootElement.TryGetProperty("appId", out JsonElement id);
                    appId = id.ToString();
                }
                catch (Exception ex)
                {
                    errorDescription = "Did not find support file info from config.json in remote sensor folder " + sourceFolder + ".";
                    Logger.Error(ex, errorDescription);
                    return false;
                }
            }
            else
            {
                errorDescription = "Did not find config.json file from remote sensor folder " + sourceFolder + ".";
                Logger.Error(errorDescription);
                return false;
            }

            return true;
        }

        private static bool FindAppType(string reportFolder, ref string appType)
        {
            // Example: "Application name: Gocator Sensor Firmware\r\n" gives the text between the
            // label and \n, and Trim removes the space and \r. Without the label, IndexOf returns
            // -1 and the next IndexOf throws; with no newline after it, Substring gets a negative
            // length. Both are caught and return false.
            string reportFile = reportFolder + "Info.txt";
            if (File.Exists(reportFile))
            {
                string info = File.ReadAllText(reportFile);
                try
                {
                    // Application name: Gocator Sensor Firmware
                    int appNameIndex = info.IndexOf("Application name:", StringComparison.Ordinal);
                    int appNameEndIndex = info.IndexOf("\n", appNameIndex, StringComparison.Ordinal);
                    appType = info.Substring(appNameIndex + "Application name:".Length, appNameEndIndex - appNameIndex - "Application name:".Length);
                    appType = appType.Trim();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Did not find application name from Info.txt in node report folder " + reportFolder + ".");
                    return false;
                }
            }
            else
            {
                Logger.Error("Did not find Info.txt in node report folder " + reportFolder + ".");
                return false;
            }

            return true;
        }

        private static bool CopyResources(string folder)
        {
            string targetResFolder = folder + "user\\";
            if (!EnsureExists(targetResFolder))
            {
                return false;
            }

            File.Copy(_resFolder + "\\AppInfo.xml", targetResFolder + "AppInfo.xml", true);
            File.Copy(_webFolder + "\\web.tar", targetResFolder + "web.tar", true);

            try
            {
                File.Copy(_localeFolder + "\\locale.tar", targetResFolder + "locale.tar", true);
            }
            catch (Exception)
            {
                Logger.Info("locale.tar missing in the support file");
            }


            string jobFolder = folder + "jobs\\";
            if (Directory.Exists(jobFolder))
            {
                try
                {
                    string[] jobFilePaths = Directory.GetFiles(jobFolder, "*.gpjob");
                    foreach (string jobFilePath in jobFilePaths)
                    {
                        File.Copy(jobFilePath, targetResFolder + Path.GetFileName(jobFilePath), true);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to copy emulation instance job files to user folder.");
                }
            }

            string workspaceFolder = folder + "workspaces\\";
            if (Directory.Exists(workspaceFolder))
            {
                try
                {
                    string[] workspacePaths = Directory.GetFiles(workspaceFolder, "*.gpws");
                    foreach (string workspacePath in workspacePaths)
                    {
                        File.Copy(workspacePath, targetResFolder + Path.GetFileName(workspacePath), true);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to copy emulation instance workspace files to user folder.");
                }

            }

            AdjustVirtualConfig(targetResFolder);

            return true;
        }

        private static bool FindDeviceInfo(string sourceFolder, ref System.Collections.Generic.List<Device> devices)
        {
            // Can not extract remote sensor information for remote sensors on system.
            string sourceWorkspacesFolder = sourceFolder + "workspaces\\";
            if (!Directory.Exists(sourceWorkspacesFolder))
            {
                Logger.Warn("Workspaces folder " + sourceWorkspacesFolder + " does not exist in the support file.");
                return false;
            }

            // Workspace.gpws is read as a tar and unpacked in place into the workspaces folder,
            // which must yield a scan subfolder.
            string sourceWorkspaceFile = sourceWorkspacesFolder + "Workspace.gpws";
            if (!File.Exists(sourceWorkspaceFile))
            {
                Logger.Warn("Workspaces file " + sourceWorkspaceFile + " does not exist in the support file.");
                return false;
            }

            bool oldFile;
            if (!ExtractTarFile(sourceWorkspaceFile, sourceWorkspacesFolder, out oldFile))
            {
                return false;
            }

            string scanFolder = sourceWorkspacesFolder + "scan\\";
            if (!Directory.Exists(scanFolder))
            {
                Logger.Warn("Scan folder " + scanFolder + " does not exist in the workspace file.");
                return false;
            }

            DirectoryInfo scanFolderInfo = new DirectoryInfo(scanFolder);
            DirectoryInfo[] scannerFolders = scanFolderInfo.GetDirectories();
            foreach (DirectoryInfo scannerFolder in scannerFolders)
            {
                string scanConfig = scannerFolder.FullName + "\\config.json";
                if (!File.Exists(scanConfig))
                {
                    continue;
                }

                // A config.json that fails to parse, or a go:scanner or go:sensor that is not an
                // array, throws out of this method; there is no catch here or at the call site in
                // PrepareEmulationInstance.
                JsonNode node = JsonNode.Parse(File.ReadAllText(scanConfig));
                if (node == null)
                {
                    continue;
                }

                JsonNode scanner = node["go:scanner"];
                if (scanner == null)
                {
                    continue;
                }

                JsonArray array = scanner.AsArray();
                if (array.Count == 0)
                {
                    continue;
                }

                for (int i = 0; i < array.Count; i++)
                {
                    JsonNode deviceObject = scanner[i];
                    if (deviceObject == null)
                    {
                        continue;
                    }

                    JsonNode sensor = deviceObject["go:sensor"];
                    if (sensor == null)
                    {
                        continue;
                    }

                    JsonArray devArray = sensor.AsArray();
                    if (devArray.Count == 0)
                    {
                        continue;
                    }

                    for (int j = 0; j < devArray.Count; j++)
                    {
                        JsonNode device = sensor[j];
                        if (device == null)
                        {
                            continue;
                        }

                        // Example: scan\E1\config.json whose go:scanner holds one entry with two
                        // go:sensor items adds two devices with EngineId E1. Absent fields become
                        // null through ?.
                        Device newDevice = new Device();
                        newDevice.EngineId = scannerFolder.Name;
                        newDevice.Id = device["id"]?.ToString();
                        newDevice.Model = device["model"]?.ToString();
                        newDevice.SerialNumber = device["serialNumber"]?.ToString();
                        newDevice.Version = device["version"]?.ToString();
                        devices.Add(newDevice);
                    }
                }
            }

            // True even when no devices were found. Found devices are appended to the caller's
            // list.
            return true;
        }

        /// <summary>
        /// Rewrites the text between the NextDiscoveryPort tags in folder\Boot.kdev with
        /// Defines.DefaultVirtualPort, using plain string search on the first occurrence only. 19
        /// is the length of the opening tag. Example:
        /// &lt;NextDiscoveryPort&gt;1234&lt;/NextDiscoveryPort&gt; gets the default port in place
        /// of 1234. A file with no closing tag stays unchanged.
        /// </summary>
        private static void AdjustVirtualConfig(string folder)
        {
            // Set virtual node discovery port to something low to avoid conflicts.
            string supFileVirtualConfig = folder + "Boot.kdev";
            if (File.Exists(supFileVirtualConfig))
            {
                string xml = File.ReadAllText(supFileVirtualConfig);
                if (!string.IsNullOrEmpty(xml))
                {
                    int nextDiscoveryPortStart = xml.IndexOf("<NextDiscoveryPort>", StringComparison.Ordinal);
                    if (nextDiscoveryPortStart > 0)
                    {
                        nextDiscoveryPortStart += 19;
                        int nextDiscoveryPortEnd = xml.IndexOf("</NextDiscoveryPort>", nextDiscoveryPortStart, StringComparison.Ordinal);
                        if (nextDiscoveryPortEnd > 0)
                        {
                            xml = xml.Remove(nextDiscoveryPortStart, nextDiscoveryPortEnd - nextDiscoveryPortStart);
                            xml = xml.Insert(nextDiscoveryPortStart, Defines.DefaultVirtualPort.ToString());

                            File.WriteAllText(supFileVirtualConfig, xml);
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Shape that ReadVersion deserializes AppInfo.xml into. Public setters are needed by
        /// XmlSerializer, and only ProductionVersion is returned.
        /// </summary>
        public class AppInfo
        {
            public string ReleaseType { get; set; }
            public string ProductionVersion { get; set; }
        }

        /// <summary>
        /// Ordered from smallest to largest. Hundreds covers over 100 MiB up to and including 1
        /// GiB, as GetFileSize tests the thresholds from the top down.
        /// </summary>
        public enum FileSize { Byte, Kilo, Mega, Hundreds, Giga }


        // Sizes
        private const long ByteSize = 1;   // 1 * 8 = 8bits
        private const long KilobyteSize = 1024; // 1024 * 8 = 8192bits
        private const long MegabyteSize = 1048576; // 1024 * 1024 * 8 = 8388608bits
        /// <summary>
        /// Used only to split the Hundreds bucket from Mega in GetFileSize.
        /// </summary>
        private const long HundredMegabyteSize = 104857600; // 100 * 1024 * 1024
        private const long GigabyteSize = 1073741824; // 1024 * 1024 * 1024 * 8 = 8589934592bits
    }


    /// <summary>
    /// Small WPF helpers kept outside FileManager.
    /// </summary>
    public static class GoPxLUtilities
    {
        /// <summary>
        /// Extension method that wraps the icon's native handle as a WPF BitmapSource.
        /// Int32Rect.Empty takes the whole icon, and the empty size options keep its own size.
        /// </summary>
        public static ImageSource ToImageSource(this Icon icon)
        {
            return Imaging.CreateBitmapSourceFromHIcon(
                icon.Handle,
                Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
        }
    }
}
