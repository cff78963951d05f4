/*
 * Connects to a Matter device's GATT service over Bluetooth LE on Windows and carries raw bytes
 * both ways: OpenAsync finds the service and its C1 and C2 characteristics, keeps the GATT session
 * alive and records the ATT_MTU. SubscribeAsync then turns on indications on C2 and forwards each
 * one through IndicationReceived, while WriteAsync sends single ATT writes with response to C1.
 * OpenAsync must complete before WriteAsync, SubscribeAsync or ReadIndicateCharacteristicAsync can
 * run. CloseAsync and Dispose both go through TearDown, which detaches the event handlers and
 * releases the session, service and device under a lock.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Zenvatix.Matter.Core.Ble;
using Zenvatix.Matter.Shared;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;

namespace Zenvatix.Matter.Ble.Platform.Windows
{
    /// <summary>
    /// Windows BLE peripheral surface.
    /// 
    /// Writes go to C1 and indications arrive on C2. The Matter GATT service
    /// and its characteristics are looked up by UUID first, with a fallback
    /// to enumerating them and matching the UUID.
    /// </summary>
    public class WindowsBlePeripheral : IBlePeripheral, IDisposable
    {
        /// <summary>
        /// Module tag passed as the first argument to every Logger call in this class.
        /// </summary>
        private const string MOD = "Matter/WindowsBlePeripheral";

        /// <summary>
        /// Only Connected and TearDown take this lock; OpenAsync, SubscribeAsync and WriteAsync
        /// read and set the same fields without it.
        /// </summary>
        private readonly object _lockObject = new object();
        /// <summary>
        /// Kept after TearDown, so DeviceAddress and the X12 (twelve hex digit) log text stay valid
        /// once the device is released.
        /// </summary>
        private readonly ulong _deviceAddress;

        /// <summary>
        /// Set by the constructor and owned from then on; TearDown disposes it and sets it to null.
        /// </summary>
        private BluetoothLEDevice? _device;
        private GattDeviceService? _service;
        private GattSession? _session;
        private GattCharacteristic? _writeCharacteristic;
        private GattCharacteristic? _indicateCharacteristic;

        /// <summary>
        /// Zero until OpenAsync completes; WriteAsync depends on the _open check to avoid computing
        /// a negative usable size from it.
        /// </summary>
        private int _attributeMtu;
        private bool _open;
        private bool _subscribed;
        private bool _disposed;

        public ulong DeviceAddress => _deviceAddress;
        /// <summary>
        /// All three conditions must hold, so this reads false after TearDown even if Windows still
        /// reports the link as up.
        /// </summary>
        public bool Connected
        {
            get
            {
                lock (_lockObject)
                {
                    return _open && _device != null
                           && _device.ConnectionStatus == BluetoothConnectionStatus.Connected;
                }
            }
        }
        public int AttributeMtu => _attributeMtu;

        public event EventHandler<BleDataReceivedEventArgs>? IndicationReceived;
        public event EventHandler<BleDisconnectedEventArgs>? Disconnected;

        /// <summary>
        /// The device passed in is owned by this peripheral and is disposed by TearDown; a null
        /// device throws at once.
        /// </summary>
        internal WindowsBlePeripheral(BluetoothLEDevice device, ulong deviceAddress)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device));
            _deviceAddress = deviceAddress;
        }

        /// <summary>
        /// Returns at once if already open. timeoutMs bounds each discovery step separately, so a
        /// full open can wait up to six timeouts: two for the service and two for each
        /// characteristic.
        /// </summary>
        public async Task OpenAsync(int timeoutMs)
        {
            ThrowIfDisposed();
            if (_open) return;

            // A retry after a failed discovery first releases the service and session it fetched.
            _session?.Dispose();
            _session = null;
            _service?.Dispose();
            _service = null;

            // Hold the GATT session open for the lifetime of the connection.
            GattDeviceService service = await FindMatterServiceAsync(timeoutMs)
                .ConfigureAwait(false);
            _service = service;
            _session = _service.Session;
            // MaintainConnection asks Windows to keep the link up while the session exists;
            // TearDown clears it before disposing the session.
            if (_session != null) _session.MaintainConnection = true;

            // C1 is found before C2, so a failure on C1 means C2 is never looked up.
            _writeCharacteristic = await FindCharacteristicAsync(
                    BleConstants.C1_WRITE_UUID, "C1", timeoutMs)
                .ConfigureAwait(false);
            _indicateCharacteristic = await FindCharacteristicAsync(
                    BleConstants.C2_INDICATE_UUID, "C2", timeoutMs)
                .ConfigureAwait(false);

            Logger.Debug(MOD, nameof(OpenAsync),
                $"C1 properties: {_writeCharacteristic.CharacteristicProperties}. "
                + $"C2 properties: {_indicateCharacteristic.CharacteristicProperties}.");

            // This subscription is made only once all discovery has succeeded. A failed OpenAsync
            // leaves _open false and attaches no handler, though the service and session fetched
            // so far stay held until TearDown or the next OpenAsync.
            _device!.ConnectionStatusChanged += OnConnectionStatusChanged;

            // 23 is the default BLE ATT_MTU, used when there is no session. With a MaxPduSize of
            // 247, for example, WriteAsync accepts up to 244 bytes.
            _attributeMtu = _session == null ? 23 : _session.MaxPduSize;
            _open = true;

            Logger.Info(MOD, nameof(OpenAsync),
                $"Opened Matter GATT link to {_deviceAddress:X12}. Negotiated ATT_MTU {_attributeMtu}, "
                + $"usable BTP payload {_attributeMtu - 3} bytes before the BTP header.");
        }

        /// <summary>
        /// Fixed at false for this Windows implementation.
        /// </summary>
        public bool SubscribeBeforeFirstWrite => false;

        /// <summary>
        /// Returns at once once subscribed. It checks only that C2 was found, not _open.
        /// </summary>
        public async Task SubscribeAsync(int timeoutMs)
        {
            ThrowIfDisposed();
            if (_subscribed) return;
            if (_indicateCharacteristic == null)
                throw new InvalidOperationException("Cannot subscribe before OpenAsync has completed.");

            // The handler is attached before the CCCD write so that an indication sent right after
            // the device sees the subscription is not lost. It is detached again if enabling
            // fails, times out or throws, so a retry does not add a second handler.
            _indicateCharacteristic.ValueChanged += OnIndicationReceived;

            GattWriteResult result;
            try
            {
                // A timeout surfaces here as a TimeoutException from WithTimeout, which the catch
                // below also handles.
                result = await WithTimeout(
                        _indicateCharacteristic
                            .WriteClientCharacteristicConfigurationDescriptorWithResultAsync(
                                GattClientCharacteristicConfigurationDescriptorValue.Indicate)
                            .AsTask(),
                        timeoutMs, "Enabling indications on C2")
                    .ConfigureAwait(false);
            }
            catch
            {
                _indicateCharacteristic.ValueChanged -= OnIndicationReceived;
                throw;
            }

            // ProtocolError holds the ATT error code when the device rejects the CCCD write.
            if (result.Status != GattCommunicationStatus.Success)
            {
                _indicateCharacteristic.ValueChanged -= OnIndicationReceived;
                throw new InvalidOperationException(
                    $"Could not enable indications on C2: {result.Status} (protocol error {result.ProtocolError}).");
            }

            // Set only after a successful CCCD write, so a failed attempt can simply be retried.
            _subscribed = true;

            // Read the CCCD back so the log records what the device itself reports.
            await LogSubscriptionStateAsync(timeoutMs).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends one value to C1 with no splitting. At ATT_MTU 23 the limit is 20 bytes, so a
        /// 21-byte array throws ArgumentException before anything is sent; an empty array passes
        /// the check.
        /// </summary>
        public async Task WriteAsync(byte[] data)
        {
            ThrowIfDisposed();
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (!_open || _writeCharacteristic == null)
                throw new InvalidOperationException("Cannot write before OpenAsync has completed.");

            int usable = _attributeMtu - 3;
            if (data.Length > usable)
            {
                throw new ArgumentException(
                    $"Write of {data.Length} bytes exceeds the {usable} bytes available at ATT_MTU {_attributeMtu}.",
                    nameof(data));
            }

            IBuffer buffer = CryptographicBuffer.CreateFromByteArray(data);
            // With WriteWithResponse the await completes only after the device acknowledges.
            // Unlike discovery, this call has no timeout.
            GattWriteResult result = await _writeCharacteristic
                .WriteValueWithResultAsync(buffer, GattWriteOption.WriteWithResponse)
                .AsTask()
                .ConfigureAwait(false);

            if (result.Status != GattCommunicationStatus.Success)
            {
                throw new InvalidOperationException(
                    $"Write to C1 failed: {result.Status} (protocol error {result.ProtocolError}).");
            }
        }

        /// <summary>
        /// Reads C2 straight from the device, bypassing the Windows cache. It needs C2 to have been
        /// found but does not check _open.
        /// </summary>
        public async Task<byte[]> ReadIndicateCharacteristicAsync()
        {
            ThrowIfDisposed();
            if (_indicateCharacteristic == null)
                throw new InvalidOperationException("Cannot read C2 before OpenAsync has completed.");

            GattReadResult result = await _indicateCharacteristic
                .ReadValueAsync(BluetoothCacheMode.Uncached)
                .AsTask()
                .ConfigureAwait(false);

            if (result.Status != GattCommunicationStatus.Success)
            {
                throw new InvalidOperationException(
                    $"Read of C2 failed: {result.Status} (protocol error {result.ProtocolError}).");
            }

            // Copies the value into a managed array so the caller's bytes do not depend on the
            // WinRT buffer.
            byte[] data = new byte[result.Value.Length];
            using (DataReader reader = DataReader.FromBuffer(result.Value))
            {
                reader.ReadBytes(data);
            }
            return data;
        }

        /// <summary>
        /// Teardown runs synchronously, so the returned task is already complete.
        /// </summary>
        public Task CloseAsync()
        {
            TearDown("Closed by the commissioner");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Looks the service up by UUID first. Any exception from that step, including a timeout,
        /// is logged and swallowed, while exceptions from the enumeration step reach the caller.
        /// When several services match, the first is used.
        /// </summary>
        private async Task<GattDeviceService> FindMatterServiceAsync(int timeoutMs)
        {
            // The UUID-filtered form avoids enumerating the whole device.
            GattDeviceServicesResult? withUuid = null;
            try
            {
                withUuid = await WithTimeout(
                        _device!.GetGattServicesForUuidAsync(BleConstants.MATTER_SERVICE_UUID,
                            BluetoothCacheMode.Uncached).AsTask(),
                        timeoutMs, "Discovering the Matter GATT service")
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Fall back to enumeration and match by UUID.
                Logger.Debug(MOD, nameof(FindMatterServiceAsync),
                    "Lookup by UUID failed (" + ex.Message + "); enumerating instead.");
            }

            // A successful lookup that returns no services also falls through to enumeration.
            if (withUuid != null && withUuid.Status == GattCommunicationStatus.Success
                && withUuid.Services.Count > 0)
            {
                return withUuid.Services[0];
            }

            GattDeviceServicesResult all = await WithTimeout(
                    _device!.GetGattServicesAsync(BluetoothCacheMode.Uncached).AsTask(),
                    timeoutMs, "Enumerating GATT services")
                .ConfigureAwait(false);

            if (all.Status != GattCommunicationStatus.Success)
            {
                throw new InvalidOperationException(
                    $"Could not discover the Matter GATT service: {all.Status}.");
            }

            foreach (GattDeviceService service in all.Services)
            {
                if (service.Uuid == BleConstants.MATTER_SERVICE_UUID)
                    return service;
            }

            throw new InvalidOperationException(
                "Device does not expose the Matter GATT service. It may not be in commissioning mode.");
        }

        /// <summary>
        /// Follows the same two-step lookup as FindMatterServiceAsync, but on the open service;
        /// name appears only in log and exception text.
        /// </summary>
        private async Task<GattCharacteristic> FindCharacteristicAsync(Guid uuid, string name, int timeoutMs)
        {
            GattCharacteristicsResult? byUuid = null;
            try
            {
                byUuid = await WithTimeout(
                        _service!.GetCharacteristicsForUuidAsync(uuid,
                            BluetoothCacheMode.Uncached).AsTask(),
                        timeoutMs, "Discovering characteristic " + name)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Debug(MOD, nameof(FindCharacteristicAsync),
                    $"Lookup of {name} by UUID failed ({ex.Message}); enumerating instead.");
            }

            if (byUuid != null && byUuid.Status == GattCommunicationStatus.Success
                && byUuid.Characteristics.Count > 0)
            {
                return byUuid.Characteristics[0];
            }

            GattCharacteristicsResult all = await WithTimeout(
                    _service!.GetCharacteristicsAsync(BluetoothCacheMode.Uncached).AsTask(),
                    timeoutMs, "Enumerating characteristics for " + name)
                .ConfigureAwait(false);

            if (all.Status != GattCommunicationStatus.Success)
            {
                throw new InvalidOperationException(
                    $"Could not discover characteristic {name}: {all.Status}.");
            }

            foreach (GattCharacteristic c in all.Characteristics)
            {
                if (c.Uuid == uuid) return c;
            }

            throw new InvalidOperationException(
                "Device does not expose Matter characteristic " + name + ".");
        }

        /// <summary>
        /// Copies the indicated bytes out of the IBuffer and raises
        /// IndicationReceived with them.
        /// </summary>
        private void OnIndicationReceived(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            try
            {
                // The value is copied out before the event is raised, so handlers receive a plain
                // byte array.
                byte[] data = new byte[args.CharacteristicValue.Length];
                using (DataReader reader = DataReader.FromBuffer(args.CharacteristicValue))
                {
                    reader.ReadBytes(data);
                }

                Logger.Debug(MOD, nameof(OnIndicationReceived),
                    $"C2 indication, {data.Length} bytes: {BitConverter.ToString(data)}");

                // An exception thrown by a subscriber is caught below and logged, so it never
                // reaches the WinRT callback.
                IndicationReceived?.Invoke(this, new BleDataReceivedEventArgs(data));
            }
            catch (Exception ex)
            {
                Logger.Error(MOD, nameof(OnIndicationReceived),
                    $"Error handling indication: {ex}");
            }
        }

        /// <summary>
        /// Any status other than Connected is reported as a drop. This handler does not call
        /// TearDown, so the session and device stay held until CloseAsync or Dispose.
        /// </summary>
        private void OnConnectionStatusChanged(BluetoothLEDevice sender, object args)
        {
            if (sender.ConnectionStatus == BluetoothConnectionStatus.Connected) return;

            Logger.Warning(MOD, nameof(OnConnectionStatusChanged),
                $"BLE link to {_deviceAddress:X12} dropped");
            Disconnected?.Invoke(this, new BleDisconnectedEventArgs(false, "The BLE link dropped."));
        }

        /// <summary>
        /// Used for diagnostics only: every failure becomes a warning, so it cannot undo a
        /// subscription that already succeeded.
        /// </summary>
        private async Task LogSubscriptionStateAsync(int timeoutMs)
        {
            try
            {
                var result = await WithTimeout(
                        _indicateCharacteristic!.ReadClientCharacteristicConfigurationDescriptorAsync()
                            .AsTask(),
                        timeoutMs, "Reading back the C2 CCCD")
                    .ConfigureAwait(false);

                Logger.Debug(MOD, nameof(LogSubscriptionStateAsync),
                    $"C2 CCCD readback: status {result.Status}, value {result.ClientCharacteristicConfigurationDescriptor}. "
                    + $"Link {_device!.ConnectionStatus}, MaintainConnection {(_session != null ? _session.MaintainConnection.ToString() : "no session")}.");
            }
            catch (Exception ex)
            {
                Logger.Warning(MOD, nameof(LogSubscriptionStateAsync),
                    "Could not read back the C2 CCCD: " + ex.Message);
            }
        }

        /// <summary>
        /// Races the task against a delay. On timeout the WinRT operation is not cancelled and
        /// keeps running in the background.
        /// </summary>
        private static async Task<T> WithTimeout<T>(Task<T> task, int timeoutMs, string what)
        {
            Task delay = Task.Delay(timeoutMs);
            if (await Task.WhenAny(task, delay).ConfigureAwait(false) != task)
                throw new TimeoutException($"{what} timed out after {timeoutMs} ms.");
            // Awaiting the finished task again returns its result or rethrows its own exception
            // rather than an AggregateException.
            return await task.ConfigureAwait(false);
        }

        /// <summary>
        /// Handlers are detached before anything is disposed. Each disposal has its own try block,
        /// so one failure does not stop the rest from being released. The log call runs after the
        /// lock is released.
        /// </summary>
        private void TearDown(string reason)
        {
            lock (_lockObject)
            {
                // After a full teardown both conditions hold, so repeated calls return here. A
                // peripheral that never opened still holds _device, so it is released.
                if (!_open && _device == null) return;

                _open = false;

                if (_indicateCharacteristic != null)
                {
                    _indicateCharacteristic.ValueChanged -= OnIndicationReceived;
                    _indicateCharacteristic = null;
                }
                _subscribed = false;
                _writeCharacteristic = null;

                if (_device != null)
                {
                    _device.ConnectionStatusChanged -= OnConnectionStatusChanged;
                }

                if (_session != null)
                {
                    try
                    {
                        // MaintainConnection is cleared before disposal so that Windows is free to
                        // drop the link.
                        _session.MaintainConnection = false;
                        _session.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(MOD, nameof(TearDown), $"Error disposing the GATT session: {ex}");
                    }
                    _session = null;
                }

                if (_service != null)
                {
                    try { _service.Dispose(); }
                    catch (Exception ex)
                    {
                        Logger.Error(MOD, nameof(TearDown), $"Error disposing the GATT service: {ex}");
                    }
                    _service = null;
                }

                if (_device != null)
                {
                    try { _device.Dispose(); }
                    catch (Exception ex)
                    {
                        Logger.Error(MOD, nameof(TearDown), $"Error disposing the BLE device: {ex}");
                    }
                    _device = null;
                }
            }

            Logger.Debug(MOD, nameof(TearDown),
                $"Released BLE link to {_deviceAddress:X12}: {reason}");
        }

        private void ThrowIfDisposed()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(WindowsBlePeripheral));
        }

        /// <summary>
        /// A second call does nothing. Afterwards, methods that call ThrowIfDisposed throw
        /// ObjectDisposedException, while CloseAsync still returns, because TearDown exits early.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            TearDown("Disposed");
            _disposed = true;
        }
    }
}
