/*
 * FabricManager keeps fabric state on disk under one data directory: a JSON file of commissioned
 * devices, plus a root certificate and a core node certificate, each stored as a PEM file. Every
 * device operation takes the same lock, reads the whole file with TryLoadConfigFile, changes the
 * list in memory and writes it all back with TrySaveConfigFile, which writes a temporary file and
 * then swaps it in. The devices file may hold either a config object with a Devices list or a bare
 * device array, and a save keeps whichever form was read. Loading and saving raise NocBuilder's
 * latest node id to the highest stored NodeId. Paths are computed on every call, so set the
 * directory and file path before loading anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Zenvatix.Matter.Shared;
using Zenvatix.Matter.Core.Commissioning;
using Zenvatix.Matter.Core.Commissioning.OperationalCredentials;

namespace Zenvatix.Matter.Core.Fabric
{
	/// <summary>
	/// Manages fabric operations including device storage, certificates, and configuration
	/// </summary>
    public static class FabricManager
    {
        /// <summary>
        /// Serializes the device-file read-modify-write sequences and the path setters within this
        /// process; a C# lock does not coordinate with other processes writing the same file.
        /// </summary>
        private static readonly object _deviceFileLock = new object();
        /// <summary>
        /// Null or whitespace means "use the default file under _dataDirectory"; a non-empty value
        /// overrides that default.
        /// </summary>
        private static string _devicesFilePath;
        /// <summary>
        /// Shared by devices-file load and save. DateParseHandling.None keeps date-like strings as
        /// strings instead of turning them into DateTime values, and Include writes null members
        /// explicitly.
        /// </summary>
        private static readonly JsonSerializerSettings s_jsonSerializerSettings = new JsonSerializerSettings
        {
            Formatting = Newtonsoft.Json.Formatting.Indented,
            NullValueHandling = NullValueHandling.Include,
            DateParseHandling = DateParseHandling.None,
        };
        /// <summary>
        /// Starts at the AppData default and is changed only by SetDataDirectory; certificate paths
        /// and the default devices path are derived from it.
        /// </summary>
        private static string _dataDirectory = DefaultDataDirectory;

        /// <summary>
        /// Gets the default data directory path in AppData
        /// </summary>
        public static string DefaultDataDirectory =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                ConstantsManager.MatterIotFolder,
                ConstantsManager.FabricNames.FabricConfigFolderName);

        /// <summary>
        /// Gets the current data directory path
        /// </summary>
        public static string DataDirectory => _dataDirectory;

        /// <summary>
        /// Gets the full path to the devices file
        /// </summary>
        public static string DevicesFilePath
        {
            get
            {
                // A custom path wins. Otherwise the path is rebuilt from the current
                // _dataDirectory, so changing the data directory also moves the default devices
                // file, but never a custom one.
                if (!string.IsNullOrWhiteSpace(_devicesFilePath))
                {
                    return _devicesFilePath;
                }
                return Path.Combine(_dataDirectory, ConstantsManager.FabricNames.DeviceConfigFileName);
            }
        }

        /// <summary>
        /// Sets a custom path for the devices file. Pass null to reset to default.
        /// </summary>
        /// <param name="devicesFilePath">Absolute path to the file that holds commissioned devices, or null for default.</param>
        public static void SetDevicesFilePath(string devicesFilePath)
        {
            lock (_deviceFileLock)
            {
                // Empty or whitespace input resets to the default instead of storing a blank path.
                if (string.IsNullOrWhiteSpace(devicesFilePath))
                {
                    _devicesFilePath = null;
                    Logger.Debug(LogFileType.Main, "FabricManager: Devices file path reset to default. DataDirectory: {DataDir}", _dataDirectory);
                    return;
                }
                // Stored as given, not made absolute, so a relative path resolves against the
                // working directory at each file access.
                _devicesFilePath = devicesFilePath;
                Logger.Info(LogFileType.Main, "FabricManager: Devices file path set to {Path}", _devicesFilePath);
            }
        }

        /// <summary>
        /// Certificate files always sit in _dataDirectory, even when the devices file has a custom
        /// path.
        /// </summary>
        private static string GetCoreNodeCertificateFilePath()
        {
            return Path.Combine(_dataDirectory, ConstantsManager.FabricNames.CoreNodeCertificateFileName);
        }

        private static string GetRootCertificateFilePath()
        {
            return Path.Combine(_dataDirectory, ConstantsManager.FabricNames.RootCertificateFileName);
        }

        /// <summary>
        /// Sets a custom data directory path
        /// </summary>
        /// <param name="dataDirectory">Path to the data directory</param>
        public static void SetDataDirectory(string dataDirectory)
        {
            // Checked outside the lock; a blank value leaves the current directory unchanged.
            if (string.IsNullOrWhiteSpace(dataDirectory))
            {
                Logger.Debug(LogFileType.Main, "FabricManager: Data directory not changed (empty). Using {Dir}", _dataDirectory);
                return;
            }
            lock (_deviceFileLock)
            {
                try
                {
                    // GetFullPath resolves a relative path against the current working directory.
                    // If it throws, for example on invalid characters, the catch below keeps the
                    // previous directory.
                    _dataDirectory = Path.GetFullPath(dataDirectory);
                    Logger.Info(LogFileType.Main, "FabricManager: Data directory set to {Dir}", _dataDirectory);
                }
                catch (Exception ex)
                {
                    Logger.Error(LogFileType.Main, "FabricManager: SetDataDirectory({Param}) failed: {Message}. Using {Dir}", dataDirectory, ex.Message, _dataDirectory);
                }
            }
        }

        /// <summary>
        /// Gets the core certificates and node certificates
        /// </summary>
        public static void GetCoreCertificates()
        {
            // Runs without the lock, and any exception from loading, creating or saving propagates
            // to the caller. The root is handled before the node certificate, and each file is
            // checked on its own: an existing file is loaded, a missing one is created and written
            // out.
            var rootPath = GetRootCertificateFilePath();
            var coreNodePath = GetCoreNodeCertificateFilePath();
            if (File.Exists(rootPath))
            {
                Logger.Debug(LogFileType.Main, "FabricManager: Loading Root Certificate from BouncyCastle");
                RootCertificate.LoadRootCertificate(rootPath);
            }
            else
            {
                Logger.Debug(LogFileType.Main, "FabricManager: Creating Core Cert - Root Cert");
                RootCertificate.CreateCertificate();
                // Writes the new certificate and its private key into a single PEM file, so the
                // next call takes the load branch.
                SavePemAndKey(RootCertificate.RootCert, RootCertificate.RootCertKeyPair, rootPath);
            }

            if (File.Exists(coreNodePath))
            {
                Logger.Debug(LogFileType.Main, "FabricManager: Loading Core Node Cert from BouncyCastle");
                CoreNodeCertificate.LoadCoreCertificate(coreNodePath);
            }
            else
            {
                Logger.Debug(LogFileType.Main, "FabricManager: Creating Core Cert - Node Cert");
                CoreNodeCertificate.CreateCertificate();
                SavePemAndKey(CoreNodeCertificate.CoreNodeCert, CoreNodeCertificate.CoreNodeKeys, coreNodePath);
            }
        }

        /// <summary>
        /// Loads and returns all commissioned devices from storage
        /// </summary>
        public static List<CommissionedDevice> LoadCommissionedDevices()
        {
            lock (_deviceFileLock)
            {
                // On a read failure this returns an empty list, which callers can tell apart from
                // an empty file only through the log. A missing file counts as success with no
                // devices.
                if (!TryLoadConfigFile(out var devices, out _))
                {
                    Logger.Error(LogFileType.Main,
                        "FabricManager: Could not read the device file. Offline reconnect will not see this session. {Path}", DevicesFilePath);
                    return new List<CommissionedDevice>();
                }

                // Runs only after a successful read, so stored node ids reach NocBuilder before
                // any new ones are issued.
                UpdateLastUsedNodeIdIfNeeded(devices);
                Logger.Info(LogFileType.Main, "FabricManager: Loaded {Count} commissioned device(s) from {Path}", devices.Count, DevicesFilePath);
                foreach (var d in devices)
                {
                    Logger.Debug(LogFileType.Main, "FabricManager: Device NodeId={Node}, Name={Name}, Ip={Ip}", d.NodeId, d.FriendlyName, d.IpAddress);
                }
                return devices;
            }
        }

        /// <summary>
        /// Returns null on a read failure. It also returns null for a missing, blank or
        /// array-format file, because TryLoadConfigFile sets configFile only for the object form.
        /// </summary>
        public static ConfigFile LoadConfigFile()
        {
            lock (_deviceFileLock)
            {
                if (!TryLoadConfigFile(out _, out var configFile))
                {
                    Logger.Warning(LogFileType.Main, "FabricManager: Could not read the device file. Fabric config information will not be available. {Path}", DevicesFilePath);
                    return null;
                }
                return configFile;
            }
        }

        /// <summary>
        /// All the listing happens through the log output inside LoadCommissionedDevices, and the
        /// returned list is discarded.
        /// </summary>
        public static void LoadAndDisplayCommissionedDevices()
        {
            LoadCommissionedDevices();
        }

        public static bool SaveCommissionedDevice(CommissionedDevice device)
        {
            if (device == null) return false;

            lock (_deviceFileLock)
            {
                // Aborts on a failed read so an unreadable file is never overwritten by a list
                // holding only the new device.
                if (!TryLoadConfigFile(out var devices, out var configFile))
                {
                    Logger.Error(LogFileType.Main,
                        "FabricManager: Could not read the device file, so nothing was saved. Reconnect may use stale metadata. {Path}", DevicesFilePath);
                    return false;
                }

                // Matches on NodeId and replaces the whole record. Fields the new object leaves
                // unset are lost, and with duplicate NodeIds only the first entry is replaced.
                int existingIndex = devices.FindIndex(d => d.NodeId == device.NodeId);
                if (existingIndex >= 0)
                {
                    devices[existingIndex] = device;
                }
                else
                {
                    devices.Add(device);
                }

                // NocBuilder is updated only after a successful write, so a failed save does not
                // advance the node id counter.
                if (!TrySaveConfigFile(devices, configFile))
                {
                    return false;
                }

                UpdateLastUsedNodeIdIfNeeded(devices);
                Logger.Info(LogFileType.Main, "FabricManager: Saved device NodeId={Node}, Name={Name} to {Path}", device.NodeId, device.FriendlyName, DevicesFilePath);
                return true;
            }
        }

        public static DeviceFileResult RenameCommissionedDevice(ulong nodeId, string friendlyName)
        {
            lock (_deviceFileLock)
            {
                if (!TryLoadConfigFile(out var devices, out var configFile))
                {
                    Logger.Error(LogFileType.Main,
                        "FabricManager: Could not read the device file, so rename was not applied. {Path}", DevicesFilePath);
                    return DeviceFileResult.Failed;
                }

                // Find returns the first entry with this NodeId. The rename changes that object
                // inside the list, which the save below then writes.
                var device = devices.Find(d => d.NodeId == nodeId);
                if (device == null)
                {
                    return DeviceFileResult.NotFound;
                }

                device.FriendlyName = friendlyName;
                if (!TrySaveConfigFile(devices, configFile))
                {
                    return DeviceFileResult.Failed;
                }

                Logger.Info(LogFileType.Main, "FabricManager: Renamed device NodeId={Node} to {Name}", nodeId, friendlyName);
                return DeviceFileResult.Updated;
            }
        }

        public static DeviceFileResult RemoveCommissionedDevice(ulong nodeId)
        {
            lock (_deviceFileLock)
            {
                if (!TryLoadConfigFile(out var devices, out var configFile))
                {
                    Logger.Error(LogFileType.Main,
                        "FabricManager: Could not read the device file, so remove was not applied. {Path}", DevicesFilePath);
                    return DeviceFileResult.Failed;
                }

                // RemoveAll drops every entry with this NodeId, so duplicates go too. A count of
                // zero leaves the file untouched.
                var removedCount = devices.RemoveAll(d => d.NodeId == nodeId);
                if (removedCount == 0)
                {
                    return DeviceFileResult.NotFound;
                }

                if (!TrySaveConfigFile(devices, configFile))
                {
                    return DeviceFileResult.Failed;
                }

                Logger.Warning(LogFileType.Main, "FabricManager: Removed device NodeId={Node} from {Path}", nodeId, DevicesFilePath);
                return DeviceFileResult.Updated;
            }
        }

        public static void UpdateResumptionIdBySharedSecret(byte[] sharedSecret, byte[] newResumptionId)
        {
            lock (_deviceFileLock)
            {
                if (!TryLoadConfigFile(out var devices, out var configFile))
                {
                    Logger.Warning(LogFileType.Main,
                        "FabricManager: Could not read the device file; new resumption ResumptionId was dropped. Reconnect via mDNS with new session resumption. {Path}", DevicesFilePath);
                    return;
                }

                // Compares SharedSecret byte by byte, not by reference. A null on either side
                // never matches, so a null sharedSecret makes the whole call a no-op.
                var device = devices.Find(d => d.SharedSecret != null && sharedSecret != null && d.SharedSecret.SequenceEqual(sharedSecret));
                if (device == null) return;
                device.ResumptionId = newResumptionId;
                // The save result is ignored; a failure is visible only in TrySaveConfigFile's
                // error log.
                TrySaveConfigFile(devices, configFile);
            }
        }

        /// <summary>
        /// Reads the file fresh on every call. IPAddress.Equals returns false for a null argument,
        /// so a null ip finds nothing and returns null.
        /// </summary>
        public static CommissionedDevice GetDeviceByIp(IPAddress ip)
        {
            lock (_deviceFileLock)
            {
                if (!TryLoadConfigFile(out var devices, out _))
                {
                    return null;
                }

                return devices.FirstOrDefault(d => d.IpAddress != null && d.IpAddress.Equals(ip));
            }
        }

        /// <summary>
        /// Both outputs are assigned first, so every return path, failure included, leaves callers
        /// with an empty list and a null configFile unless a value was parsed.
        /// </summary>
        private static bool TryLoadConfigFile(out List<CommissionedDevice> devices, out ConfigFile configFile)
        {
            devices = new List<CommissionedDevice>();
            configFile = null;

            var path = DevicesFilePath;
            // A missing file is treated as a valid empty store; the first successful save creates
            // it.
            if (!File.Exists(path))
            {
                Logger.Debug(LogFileType.Main, "FabricManager: Device file does not exist yet. Treating as empty list. {Path}", path);
                return true;
            }

            try
            {
                var json = File.ReadAllText(path);
                // A blank file is also an empty store, and configFile stays null, so the next save
                // writes a bare array.
                if (string.IsNullOrWhiteSpace(json))
                {
                    return true;
                }

                var trimmed = json.TrimStart();
                // The first non-whitespace character picks the format. For example, "{ "Devices":
                // [...] }" becomes a ConfigFile, while "[ {...} ]" takes the legacy branch and
                // leaves configFile null.
                if (trimmed.StartsWith("{", StringComparison.Ordinal))
                {
                    var config = JsonConvert.DeserializeObject<ConfigFile>(json, s_jsonSerializerSettings);
                    // Fails rather than returning an empty list, so callers do not overwrite a
                    // file they could not interpret.
                    if (config == null)
                    {
                        return false;
                    }
                    configFile = config;
                    // An object without a Devices member yields an empty list while its other
                    // settings are kept.
                    devices = config.Devices ?? new List<CommissionedDevice>();
                    return true;
                }

                // Any content not starting with "{" is parsed as a device array. The literal null
                // parses to null and is reported as a failure.
                var legacyDevices = JsonConvert.DeserializeObject<List<CommissionedDevice>>(json, s_jsonSerializerSettings);
                if (legacyDevices == null)
                {
                    return false;
                }

                devices = legacyDevices;
                return true;
            }
            catch (Exception ex)
            {
                // Read errors and malformed JSON both end here as a false result; nothing is
                // thrown to the caller.
                Logger.Error(LogFileType.Main, "FabricManager: Could not read device file {Path}: {Message}", path, ex.Message);
                return false;
            }
        }

        private static bool TrySaveConfigFile(List<CommissionedDevice> devices, ConfigFile configFile)
        {
            var path = DevicesFilePath;
            // The temporary file sits beside the target, so Replace and Move work within one
            // directory.
            var tempPath = path + ".tmp";

            try
            {
                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                object payload = devices;
                // When a config object was read, the new list is placed inside it so its other
                // settings survive; otherwise a bare array is written, which keeps a legacy file
                // in the legacy format.
                if (configFile != null)
                {
                    configFile.Devices = devices;
                    payload = configFile;
                }

                File.WriteAllText(tempPath, JsonConvert.SerializeObject(payload, s_jsonSerializerSettings));
                if (File.Exists(path))
                {
                    try
                    {
                        // Passing null as the backup name means no backup copy is kept. If Replace
                        // throws IOException, the fallback copies over the target in place and
                        // then removes the temporary file.
                        File.Replace(tempPath, path, null);
                    }
                    catch (IOException)
                    {
                        File.Copy(tempPath, path, true);
                        File.Delete(tempPath);
                    }
                }
                else
                {
                    // Used on the first save, when the target does not exist yet.
                    File.Move(tempPath, path);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(LogFileType.Main, "FabricManager: Could not save device file {Path}: {Message}", path, ex.Message);
                // Best-effort removal of the temporary file. A cleanup failure is logged only at
                // debug level, and false is still returned for the failed save.
                try
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch (Exception cleanupEx)
                {
                    Logger.Debug(LogFileType.Main, "FabricManager: Could not delete temporary file after failed save {Path}: {Message}", tempPath, cleanupEx.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// Finds the highest NodeId and only ever raises NocBuilder's value, never lowers it. For
        /// example, stored ids 3 and 7 with LatestNodeId 5 call UpdateNodeId(7). An empty list
        /// gives 0, which never triggers an update.
        /// </summary>
        private static void UpdateLastUsedNodeIdIfNeeded(List<CommissionedDevice> devices)
        {
            ulong maxNodeId = 0;
            foreach (var device in devices)
            {
                if (device.NodeId > maxNodeId)
                {
                    maxNodeId = device.NodeId;
                }
            }

            if (maxNodeId > NocBuilder.LatestNodeId)
            {
                NocBuilder.UpdateNodeId(maxNodeId);
            }
        }

        /// <summary>
        /// Creates a new config file with default settings.
        /// </summary>
        /// <param name="filePath">Path to create the config file.</param>
        public static void CreateNewConfigFile(string filePath)
        {
            // Writes straight to filePath with default serializer settings, taking neither the
            // lock nor a temporary file. It does not create the directory, so a missing folder
            // ends in the logged catch.
            try
            {
                ConfigFile newConfig = new ConfigFile();
                File.WriteAllText(filePath, JsonConvert.SerializeObject(newConfig));
            }
            catch (Exception ex)
            {
                Logger.Error(LogFileType.Main, "FabricManager: Could not create config file {Path}: {Message}", filePath, ex.Message);
            }
        }

        /// <summary>
        /// Saves a config file to the specified path.
        /// </summary>
        /// <param name="config">Config to save.</param>
        /// <param name="filePath">Path to save the config file.</param>
        public static void SaveConfigFile(ConfigFile config, string filePath)
        {
            try
            {
                // Uses indented formatting without the shared settings, and writes directly to
                // filePath outside _deviceFileLock. Errors are logged, not thrown, so callers get
                // no failure signal.
                var json = JsonConvert.SerializeObject(config, Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(filePath, json);
                Logger.Debug(LogFileType.Main, "FabricManager: Saved config file to {FilePath}", filePath);
            }
            catch (Exception ex)
            {
                Logger.Error(LogFileType.Main, "FabricManager: Could not save config file {FilePath}: {Message}", filePath, ex.Message);
            }
        }

        /// <summary>
        /// Save a PEM file with foll Key and Certificate
        /// </summary>
        /// <param name="cert">X509 Certificate</param>
        /// <param name="key">ASymmetric Cipher KeyPair</param>
        /// <param name="filePath">File ath</param>
        private static void SavePemAndKey(Org.BouncyCastle.X509.X509Certificate cert, AsymmetricCipherKeyPair key, string filePath)
        {
            // CreateDirectory creates any missing parents and does nothing if the folder exists.
            // Exceptions here or from the writer are not caught.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            using (var writer = new StreamWriter(filePath))
            {
                // Writes the certificate block first and the private key block second into the
                // same file; only the private half of the key pair is written.
                var pemWriter = new PemWriter(writer);
                pemWriter.WriteObject(cert);
                pemWriter.WriteObject(key.Private);
                writer.Flush();
            }
        }
    }
}
