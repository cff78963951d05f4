using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.X509;
using Zenvatix.Matter.Core.Commissioning;
using Zenvatix.Matter.Core.Commissioning.OperationalCredentials;
using Zenvatix.Matter.Shared;
using midaLio;

namespace Zenvatix.Matter.Core.Fabric
{
    /// <summary>
    /// Handles fabric certificate storage and commissioned device persistence.
    /// Core certificates are stored in the user application data directory.
    /// Commissioned devices are stored in a separate JSON file that can be deleted for recommissioning.
    /// </summary>
    public static class FabricManager
    {
        #region Private Fields

        private static string _overrideDevicesFilePath = null;
        private static bool _importAwaitingRestart;
        private static readonly object FileLock = new object();

        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Include,
            DateParseHandling = DateParseHandling.None
        };

        // Default location: %LOCALAPPDATA%\ZenvaTix\MatterCore
        private static string _dataDirectory = DefaultDataDirectory;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the default fabric data directory for ZenvaTix Matter Core.
        /// </summary>
        public static string DefaultDataDirectory
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ZenvaTix",
                    "MatterCore"
                );
            }
        }

        /// <summary>
        /// Gets the directory used to store fabric certificates and commissioned devices.
        /// </summary>
        public static string DataDirectory => _dataDirectory;

        /// <summary>
        /// Gets the full path to the devices file.
        /// </summary>
        public static string DevicesFilePath =>
            !string.IsNullOrWhiteSpace(_overrideDevicesFilePath)
                ? _overrideDevicesFilePath
                : Path.Combine(_dataDirectory, "Devices.json");

        #endregion

        #region File Path Configuration

        /// <summary>
        /// Sets an explicit devices file path (highest priority).
        /// </summary>
        /// <param name="devicesFilePath">Full path to the devices JSON file.</param>
        public static void SetDevicesFilePath(string devicesFilePath)
        {
            lock (FileLock)
            {
                if (string.IsNullOrWhiteSpace(devicesFilePath))
                {
                    _overrideDevicesFilePath = null;
                    Logger.Debug("FabricManager", "SetDevicesFilePath", "Cleared devices file path override. Using: {0}", _dataDirectory);

                    return;
                }

                _overrideDevicesFilePath = devicesFilePath;
                Logger.Info("FabricManager", "SetDevicesFilePath", "Devices file path set to: {0}", _overrideDevicesFilePath);
            }
        }

        #endregion

        #region Path Helpers

        /// <summary>
        /// Gets the path to the Root Certificate file.
        /// </summary>
        /// <returns>Full path to the Root.cert file.</returns>
        private static string GetRootCertPath()
        {
            return Path.Combine(_dataDirectory, "Root.cert");
        }

        /// <summary>
        /// Gets the path to the Core Node Certificate file.
        /// </summary>
        /// <returns>Full path to the Core.cert file.</returns>
        private static string GetNodeCertPath()
        {
            return Path.Combine(_dataDirectory, "Core.cert");
        }

        /// <summary>
        /// Sets a custom fabric data directory for certificates and devices.
        /// </summary>
        /// <param name="dataDirectory">Directory where Root.cert, Core.cert, and Devices.json are stored.</param>
        public static void SetDataDirectory(string dataDirectory)
        {
            if (string.IsNullOrWhiteSpace(dataDirectory))
            {
                Logger.Debug("FabricManager", "SetDataDirectory", "No data directory specified. Using default: {0}", _dataDirectory);

                return;
            }

            lock (FileLock)
            {
                try
                {
                    _dataDirectory = Path.GetFullPath(dataDirectory);
                    Logger.Info("FabricManager", "SetDataDirectory", "Fabric data directory set to: {0}", _dataDirectory);
                }
                catch (Exception ex)
                {
                    Logger.Error("FabricManager", "SetDataDirectory", "Invalid data directory '{0}'. Using default. Error: {1}", dataDirectory, ex.Message);
                }
            }
        }

        #endregion

        #region Certificate Methods

        /// <summary>
        /// Loads the Root and Node certificates if they exist, otherwise creates and stores new ones.
        /// </summary>
        /// <remarks>
        /// Certificates are loaded from / stored to:
        /// Root Certificate: [DataDirectory]\Root.cert
        /// Node Certificate: [DataDirectory]\Core.cert
        /// </remarks>
        public static void GetCoreCertificates()
        {
            string rootPath = GetRootCertPath();
            string nodePath = GetNodeCertPath();

            if (File.Exists(rootPath))
            {
                Logger.Debug(nameof(FabricManager), nameof(GetCoreCertificates), "Root certificate found. Loading from file.");
                RootCertificate.LoadRootCertificate(rootPath);
            }
            else
            {
                Logger.Debug(nameof(FabricManager), nameof(GetCoreCertificates), "Root certificate not found. Creating new one.");
                RootCertificate.CreateCertificate();
                StoreCertWithKey(RootCertificate.RootCert, RootCertificate.RootCertKeyPair, rootPath);
            }

            if (File.Exists(nodePath))
            {
                Logger.Debug(nameof(FabricManager), nameof(GetCoreCertificates), "Node certificate found. Loading from file.");
                CoreNodeCertificate.LoadCoreCertificate(nodePath);
            }
            else
            {
                Logger.Debug(nameof(FabricManager), nameof(GetCoreCertificates), "Node certificate not found. Creating new one.");
                CoreNodeCertificate.CreateCertificate();
                StoreCertWithKey(CoreNodeCertificate.CoreNodeCert, CoreNodeCertificate.CoreNodeKeys, nodePath);
            }
        }

        #endregion

        #region Commissioned Device Methods

        /// <summary>
        /// Loads all commissioned devices from the JSON file.
        /// </summary>
        /// <returns>List of commissioned devices. Returns an empty list if file doesn't exist.</returns>
        public static List<CommissionedDevice> LoadCommissionedDevices()
        {
            lock (FileLock)
            {
                if (!FabricManager.TryLoadDevices(out List<CommissionedDevice> devices, out ConfigFile configFile))
                {
                    Logger.Error(nameof(FabricManager), nameof(LoadCommissionedDevices), "Failed to parse devices file. File: {0}", DevicesFilePath);

                    return new List<CommissionedDevice>();
                }

                FabricManager.SyncNodeIdCounter(devices);

                Logger.Info(nameof(FabricManager), nameof(LoadCommissionedDevices), "Loaded {0} commissioned device(s) from {1}", devices.Count, DevicesFilePath);

                foreach (var device in devices)
                    Logger.Debug(nameof(FabricManager), nameof(LoadCommissionedDevices), "  Device: NodeId={0}, Name={1}, IP={2}", device.NodeId, device.FriendlyName, device.IpAddress);

                return devices;
            }
        }

        /// <summary>
        /// Loads the config file data and returns the admin info.
        /// </summary>
        /// <returns>ConfigFile if admin info exists, null otherwise.</returns>
        public static ConfigFile LoadConfigFile()
        {
            lock (FileLock)
            {
                if (!FabricManager.TryLoadDevices(out List<CommissionedDevice> _, out ConfigFile configFile))
                {
                    Logger.Warning(nameof(FabricManager), nameof(LoadConfigFile), "Failed to parse devices file. File: {0}", DevicesFilePath);

                    return null;
                }

                return configFile;
            }
        }

        /// <summary>
        /// Loads the commissioned devices and logs them.
        /// </summary>
        public static void LoadAndDisplayCommissionedDevices()
        {
            LoadCommissionedDevices();
        }

        /// <summary>
        /// Saves a commissioned device to the JSON file.
        /// If a device with the same NodeId exists, it will be updated.
        /// Otherwise, the device will be added.
        /// </summary>
        /// <param name="device">The commissioned device to save.</param>
        /// <returns>True if saved successfully, false otherwise.</returns>
        public static bool SaveCommissionedDevice(CommissionedDevice device)
        {
            if (device == null)
                return false;

            lock (FileLock)
            {
                // Load existing devices and config file
                if (!FabricManager.TryLoadDevices(out List<CommissionedDevice> devices, out ConfigFile configFile))
                {
                    Logger.Error(nameof(FabricManager), nameof(SaveCommissionedDevice), "Failed to parse devices file. File: {0}", DevicesFilePath);
                    
                    return false;
                }

                // Find existing device with same NodeId and update, or add new
                int existingIndex = devices.FindIndex(d => d.NodeId == device.NodeId);

                if (existingIndex >= 0)
                    devices[existingIndex] = device;
                else
                    devices.Add(device);

                // Save back to file using the existing parse format.
                if (!FabricManager.TrySaveDevices(devices, configFile))
                    return false;

                FabricManager.SyncNodeIdCounter(devices);

                Logger.Info(nameof(FabricManager), nameof(SaveCommissionedDevice), "Saved device: NodeId={0}, Name={1} to {2}", device.NodeId, device.FriendlyName, DevicesFilePath);

                return true;
            }
        }

        /// <summary>
        /// Renames a commissioned device in the JSON file.
        /// </summary>
        /// <param name="nodeId">The node ID of the device to rename.</param>
        /// <param name="friendlyName">The new friendly name for the device.</param>
        /// <returns>Device file result based on outcome.</returns>
        public static DeviceFileResult RenameCommissionedDevice(ulong nodeId, string friendlyName)
        {
            lock (FileLock)
            {
                // Load existing devices
                if (!FabricManager.TryLoadDevices(out List<CommissionedDevice> devices, out ConfigFile configFile))
                {
                    Logger.Error(nameof(FabricManager), nameof(RenameCommissionedDevice), "Failed to parse devices file. File: {0}", DevicesFilePath);
                    return DeviceFileResult.Failed;
                }

                // Find the existing device
                CommissionedDevice existingDevice = devices.Find(d => d.NodeId == nodeId);
                if (existingDevice == null)
                {
                    return DeviceFileResult.NotFound;
                }

                // Update the friendly name
                existingDevice.FriendlyName = friendlyName;

                // Save back to file
                if (!FabricManager.TrySaveDevices(devices, configFile))
                    return DeviceFileResult.Failed;

                Logger.Info(nameof(FabricManager), nameof(RenameCommissionedDevice), "Renamed device: NodeId={0}, NewName={1}", nodeId, friendlyName);

                return DeviceFileResult.Updated;
            }
        }

        /// <summary>
        /// Removes a commissioned device from the JSON file.
        /// </summary>
        /// <param name="nodeId">The node ID of the device to remove.</param>
        /// <returns>Device file result based on outcome.</returns>
        public static DeviceFileResult RemoveCommissionedDevice(ulong nodeId)
        {
            lock (FileLock)
            {
                // Load existing devices
                if (!FabricManager.TryLoadDevices(out List<CommissionedDevice> devices, out ConfigFile configFile))
                {
                    Logger.Error(nameof(FabricManager), nameof(RemoveCommissionedDevice), "Failed to parse devices file. File: {0}", DevicesFilePath);
                    return DeviceFileResult.Failed;
                }

                // Remove by NodeId
                int removed = devices.RemoveAll(d => d.NodeId == nodeId);

                if (removed == 0)
                    return DeviceFileResult.NotFound;

                // Save back to file
                if (!FabricManager.TrySaveDevices(devices, configFile))
                    return DeviceFileResult.Failed;

                Logger.Info(nameof(FabricManager), nameof(RemoveCommissionedDevice), "Removed device: NodeId={0}, File: {1}", nodeId, DevicesFilePath);

                return DeviceFileResult.Updated;
            }
        }

        /// <summary>
        /// Updates the ResumptionId for a commissioned device identified by its shared secret.
        /// </summary>
        /// <param name="sharedSecret">The Sigma1 resumption key that identifies the device.</param>
        /// <param name="newResumptionId">The new 16-byte ResumptionId from the device's Sigma2.</param>
        public static void UpdateResumptionIdBySharedSecret(byte[] sharedSecret, byte[] newResumptionId)
        {
            lock (FileLock)
            {
                if (!FabricManager.TryLoadDevices(out List<CommissionedDevice> devices, out ConfigFile configFile))
                {
                    Logger.Warning(nameof(FabricManager), nameof(UpdateResumptionIdBySharedSecret), "Failed to parse devices file. File: {0}", DevicesFilePath);
                    return;
                }

                CommissionedDevice device = devices.Find(d => d.SharedSecret != null && sharedSecret != null && SequenceHelpers.BytesEqual(d.SharedSecret, sharedSecret));
                if (device == null)
                    return;

                device.ResumptionId = newResumptionId;
                FabricManager.TrySaveDevices(devices, configFile);
            }
        }

        /// <summary>
        /// Gets a commissioned device by IP address.
        /// </summary>
        /// <param name="ip">The IP address to search for.</param>
        /// <returns>The device if found, null otherwise.</returns>
        public static CommissionedDevice GetDeviceByIp(IPAddress ip)
        {
            lock (FileLock)
            {
                if (!FabricManager.TryLoadDevices(out List<CommissionedDevice> devices, out ConfigFile configFile))
                {
                    return null;
                }

                return devices.FirstOrDefault(d => d.IpAddress != null && d.IpAddress.Equals(ip));
            }
        }

        // Reads and parses the devices JSON, accepting both the current ConfigFile.Devices shape and the older plain array shape.
        private static bool TryLoadDevices(out List<CommissionedDevice> devices, out ConfigFile config)
        {
            devices = new List<CommissionedDevice>();
            config = null;

            string filePath = DevicesFilePath;

            if (!File.Exists(filePath))
            {
                Logger.Debug(nameof(FabricManager), nameof(TryLoadDevices), "Devices file not found: {0}", filePath);
                return true; // no file yet is a valid empty state
            }

            string json;

            try
            {
                json = File.ReadAllText(filePath);

                return TryParse(json, out devices, out config);
            }
            catch (Exception ex)
            {
                Logger.Error(nameof(FabricManager), nameof(TryLoadDevices), "Failed to parse devices file {0}. Error: {1}",filePath, ex.Message);

                return false;
            }
        }

        // Parses the JSON document into the commissioned device list and optional config file.
        private static bool TryParse(string json, out List<CommissionedDevice> devices, out ConfigFile config)
        {
            devices = new List<CommissionedDevice>();
            config = null;

            if (string.IsNullOrWhiteSpace(json))
                return true;

            // ConfigFile stores devices under a Devices property; otherwise treat the document as the legacy flat list.
            if (json.TrimStart().StartsWith("{", StringComparison.Ordinal))
            {
                // Current format is an object containing a devices list and optional config data.
                var loaded = JsonConvert.DeserializeObject<ConfigFile>(json, JsonSettings);

                if (loaded == null)
                    return false;

                config = loaded;
                devices = loaded.Devices ?? new List<CommissionedDevice>();
                return true;
            }

            // Legacy format is just the commissioned device list.
            var legacyDevices = JsonConvert.DeserializeObject<List<CommissionedDevice>>(json, JsonSettings);

            if (legacyDevices == null)
                return false;

            devices = legacyDevices;
            return true;
        }

        // Writes the devices JSON through a temp file, preserving the config object when present.
        private static bool TrySaveDevices(List<CommissionedDevice> devices, ConfigFile config)
        {
            string filePath = DevicesFilePath;
            string tempPath = filePath + ".tmp";

            if (_importAwaitingRestart)
            {
                Logger.Warning(nameof(FabricManager), nameof(TrySaveDevices), "Skipping device save. Imported fabric awaits restart. File: {0}", filePath);
                return false;
            }

            try
            {
                string directory = Path.GetDirectoryName(filePath);

                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);

                object payload = devices;

                // Preserve the config metadata by serializing the shared ConfigFile shape whenever it exists.
                if (config != null)
                {
                    config.Devices = devices;
                    payload = config;
                }

                File.WriteAllText(tempPath, JsonConvert.SerializeObject(payload, JsonSettings));

                if (File.Exists(filePath))
                {
                    try
                    {
                        // File.Replace swaps the files in one step; fall back to copy+delete if unsupported (e.g. cross-volume).
                        File.Replace(tempPath, filePath, null);
                    }
                    catch (IOException)
                    {
                        File.Copy(tempPath, filePath, true);
                        File.Delete(tempPath);
                    }
                }
                else
                {
                    File.Move(tempPath, filePath);
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(nameof(FabricManager), nameof(TrySaveDevices), "Failed to save devices file {0}. Error: {1}", filePath, ex.Message);

                // Clean up the temp file so a half-written save doesn't linger.
                try
                {
                    if (File.Exists(tempPath))
                        File.Delete(tempPath);
                }
                catch (Exception cleanupEx)
                {
                    Logger.Debug(nameof(FabricManager), nameof(TrySaveDevices), "Failed to clean up temp devices file {0}. Error: {1}", tempPath, cleanupEx.Message);
                }

                return false;
            }
        }

        // Raises the NodeId counter above every stored device so issuing a new certificate can never collide with a commissioned node.
        private static void SyncNodeIdCounter(List<CommissionedDevice> devices)
        {
            ulong maxNodeId = 0;

            foreach (var device in devices)
            {
                if (device.NodeId > maxNodeId)
                    maxNodeId = device.NodeId;
            }

            if (maxNodeId > NocBuilder.LatestNodeId)
                NocBuilder.UpdateNodeId(maxNodeId);
        }

        #endregion

        #region Fabric Import / Export

        /// <summary>True after a fabric has been imported until the application restarts.</summary>
        public static bool ImportAwaitingRestart { get { lock (FileLock) { return _importAwaitingRestart; } } }

        /// <summary>Exports the active fabric as a backup object for network transfer. Returns null when no fabric is loaded.</summary>
        public static FabricBackup ExportFabric()
        {
            lock (FileLock)
            {
                try
                {
                    string rootPath = GetRootCertPath();
                    string nodePath = GetNodeCertPath();

                    if (!File.Exists(rootPath) || !File.Exists(nodePath))
                    {
                        Logger.Error(nameof(FabricManager), nameof(ExportFabric), "Cannot export fabric - certificates not present in {0}.", _dataDirectory);
                        return null;
                    }

                    // Devices file is optional; export an empty list entry when absent.
                    string devicesJson = File.Exists(DevicesFilePath) ? File.ReadAllText(DevicesFilePath) : "[]";

                    return new FabricBackup(File.ReadAllText(rootPath), File.ReadAllText(nodePath), devicesJson);
                }
                catch (Exception ex)
                {
                    Logger.Error(nameof(FabricManager), nameof(ExportFabric), "Failed to read fabric data from {0}. Error: {1}", _dataDirectory, ex.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// Validates a received fabric backup and overwrites the local fabric files with it, keeping the originals as backups.
        /// A restart is required before the imported fabric is loaded.
        /// </summary>
        public static FabricImportResult ImportFabric(FabricBackup backup, out string error)
        {
            // Fully validate before touching disk so a bad transfer can never corrupt the active fabric.
            if (!FabricManager.ValidateBackup(backup, out error))
                return FabricImportResult.Invalid;

            lock (FileLock)
            {
                if (_importAwaitingRestart)
                {
                    error = "An imported fabric is already pending restart.";
                    return FabricImportResult.AlreadyPending;
                }

                // Stage each file as <path>.import before swapping it into place.
                string[] destinations = new[] { GetRootCertPath(), GetNodeCertPath(), DevicesFilePath };
                string[] contents = new[] { backup.RootCertificate, backup.CoreNodeCertificate, backup.CommissionedDevices };

                try
                {
                    for (int i = 0; i < destinations.Length; i++)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(destinations[i]));
                        File.WriteAllText(destinations[i] + ".import", contents[i]);
                    }
                }
                catch (Exception ex)
                {
                    // Clean up any partially written staged files.
                    FabricManager.DeleteFiles(destinations.Select(p => p + ".import"));

                    error = "Failed to stage the fabric data on disk.";
                    Logger.Error(nameof(FabricManager), nameof(ImportFabric), "Failed to stage fabric import in {0}. Error: {1}",
                        _dataDirectory, ex.Message);
                    return FabricImportResult.Failed;
                }

                // Swap each staged file into place, keeping the original as a backup.
                try
                {
                    foreach (string destination in destinations)
                        FabricManager.ReplaceFile(destination + ".import", destination, destination + ".backup");
                }
                catch (Exception ex)
                {
                    _importAwaitingRestart = true;
                    error = "Files were staged for import in " + _dataDirectory + " but could not be applied. Please restart ZenvaTix Matter Core.";
                    Logger.Error(nameof(FabricManager), nameof(ImportFabric), "Failed to apply staged import in {0}. Error: {1}", _dataDirectory, ex.Message);
                    return FabricImportResult.Failed;
                }

                _importAwaitingRestart = true;
            }

            Logger.Warning(nameof(FabricManager), nameof(ImportFabric), "Fabric imported from bridge. Restart required to load the new fabric (old fabric backed up in {0}).", _dataDirectory);
            return FabricImportResult.Imported;
        }

        // Checks the structure of a fabric backup without modifying local state.
        private static bool ValidateBackup(FabricBackup backup, out string error)
        {
            error = null;

            if (backup == null)
            {
                error = "Fabric data is missing.";
                return false;
            }

            if (!FabricManager.TryReadCertificate(backup.RootCertificate, out Org.BouncyCastle.X509.X509Certificate rootCert))
            {
                error = "Root certificate is missing or invalid.";
                return false;
            }

            if (!FabricManager.TryReadCertificate(backup.CoreNodeCertificate, out Org.BouncyCastle.X509.X509Certificate coreNodeCert))
            {
                error = "Core node certificate is missing or invalid.";
                return false;
            }

            // Reject an exported pair that does not chain to the same root.
            try
            {
                coreNodeCert.Verify(rootCert.GetPublicKey());
            }
            catch (Exception)
            {
                error = "Core node certificate does not chain to the supplied root certificate.";
                return false;
            }

            List<CommissionedDevice> devices;

            try
            {
                if (!FabricManager.TryParse(backup.CommissionedDevices, out devices, out ConfigFile _))
                {
                    error = "Commissioned device data is invalid.";
                    return false;
                }
            }
            catch (Exception ex)
            {
                error = $"Commissioned device data could not be read: {ex.Message}";
                return false;
            }

            if (devices.Any(device => device == null || device.NodeId == 0))
            {
                error = "Commissioned device data contains an invalid device.";
                return false;
            }

            return true;
        }

        // Returns true when the PEM text contains a readable X.509 certificate followed by its key.
        private static bool TryReadCertificate(string pem, out Org.BouncyCastle.X509.X509Certificate certificate)
        {
            certificate = null;

            if (string.IsNullOrWhiteSpace(pem))
                return false;

            try
            {
                using (var reader = new System.IO.StringReader(pem))
                {
                    var pemReader = new Org.BouncyCastle.OpenSsl.PemReader(reader);
                    certificate = pemReader.ReadObject() as Org.BouncyCastle.X509.X509Certificate;
                    object keyMaterial = pemReader.ReadObject();

                    return certificate != null && (keyMaterial is AsymmetricCipherKeyPair || keyMaterial is AsymmetricKeyParameter);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Replaces a destination file with a staged import file and preserves an original backup.
        private static void ReplaceFile(string source, string destination, string backup)
        {
            if (!File.Exists(destination))
            {
                File.Move(source, destination);
                return;
            }

            try
            {
                File.Replace(source, destination, backup);
            }
            catch (IOException)
            {
                File.Copy(destination, backup, true);
                File.Copy(source, destination, true);
                File.Delete(source);
            }
        }

        // Deletes files while deferring unexpected cleanup problems to logs instead of hiding the import outcome.
        private static void DeleteFiles(IEnumerable<string> paths)
        {
            foreach (string path in paths)
            {
                try
                {
                    if (File.Exists(path))
                        File.Delete(path);
                }
                catch (Exception ex)
                {
                    Logger.Debug(nameof(FabricManager), nameof(DeleteFiles), "Failed to remove staged fabric file {0}. Error: {1}", path, ex.Message);
                }
            }
        }

        #endregion

        #region Config File Methods

        /// <summary>
        /// Creates a new, empty config file.
        /// </summary>
        /// <param name="filePath">The path to save the config file.</param>
        public static void CreateNewConfigFile(string filePath)
        {
            try
            {
                var config = new ConfigFile();
                File.WriteAllText(filePath, JsonConvert.SerializeObject(config));
            }
            catch (Exception ex)
            {
                Logger.Error(nameof(FabricManager), nameof(CreateNewConfigFile), "Failed to create config file {0}. Error: {1}", filePath, ex.Message);
            }
        }

        /// <summary>
        /// Saves the config file to the specified path.
        /// </summary>
        /// <param name="config">The config file to save.</param>
        /// <param name="filePath">The path to save the config file.</param>
        public static void SaveConfigFile(ConfigFile config, string filePath)
        {
            try
            {
                var json = JsonConvert.SerializeObject(config, Formatting.Indented);
                File.WriteAllText(filePath, json);
                Logger.Debug(nameof(FabricManager), nameof(SaveConfigFile), "Saved config file to {0}", filePath);
            }
            catch (Exception ex)
            {
                Logger.Error(nameof(FabricManager), nameof(SaveConfigFile), "Failed to save config file {0}. Error: {1}", filePath, ex.Message);
            }
        }

        #endregion

        #region Utilities

        /// <summary>
        /// This function stores a X509 certificate and its key pair.
        /// </summary>
        /// <param name="cert">The X509 Certificate we want to store.</param>
        /// <param name="keyPair">The certificates key pair we want to store.</param>
        /// <param name="path">The file path we will store the certificate and key pair in.</param>
        /// <returns>Void</returns>
        static void StoreCertWithKey(X509Certificate cert, AsymmetricCipherKeyPair keyPair, string path)
        {

            // Ensure directory exists
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));

            // Store certificate and key in PEM format
            using (var writer = new StreamWriter(path))
            {
                var pemWriter = new PemWriter(writer);

                pemWriter.WriteObject(cert);
                pemWriter.WriteObject(keyPair.Private);

                writer.Flush();
            }
        }

        #endregion
    }
}
