using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace windows_webview
{
    public partial class SwitchBotController
    {
        /// <summary>
        /// ConnectionReset + reconnect: connects to the remote button and drops the connection,
        /// then connects once more and drops it. With the key from switchbot_key.json each
        /// connection subscribes RX/TX notifications and fetches the IV first. Never throws.
        /// </summary>
        private async Task ConnectResetRemoteButtonAsync(string address)
        {
            if (_connectResetActive)
            {
                WriteDebugLog($"[ConnectReset] mac={address} skipped: already running");
                return;
            }
            _connectResetActive = true;
            try
            {
                bool withKey = EnsureRbKeyLoaded();
                for (int round = 1; round <= 2; round++)
                {
                    await RbConnectOnceAsync(address, round, withKey);
                }
                WriteDebugLog($"[ConnectReset] mac={address} done");
            }
            catch (Exception ex)
            {
                WriteDebugLog($"[ConnectReset] mac={address} error: {ex.Message}");
            }
            finally
            {
                _connectResetActive = false;
            }
        }

        private async Task RbConnectOnceAsync(string address, int round, bool withKey)
        {
            var subscribed = new List<GattCharacteristic>();
            BluetoothLEDevice device = null;
            try
            {
                device = await BluetoothLEDevice.FromBluetoothAddressAsync(ParseAddress(address)).AsTask();
                if (device == null)
                {
                    WriteDebugLog($"[ConnectReset] mac={address} round={round} device not found");
                    return;
                }
                WriteDebugLog($"[ConnectReset] mac={address} round={round} connected");
                if (!withKey) return;

                var services = await device.GetGattServicesForUuidAsync(BotServiceUuid).AsTask();
                if (services.Status != GattCommunicationStatus.Success || services.Services.Count == 0)
                {
                    WriteDebugLog($"[ConnectReset] mac={address} round={round} service not found: {services.Status}");
                    return;
                }
                using (var service = services.Services[0])
                {
                    GattCharacteristic rx = null;
                    foreach (var uuid in new[] { BotRxCharacteristicUuid, BotTxCharacteristicUuid })
                    {
                        var chars = await service.GetCharacteristicsForUuidAsync(uuid).AsTask();
                        if (chars.Status != GattCommunicationStatus.Success || chars.Characteristics.Count == 0) continue;
                        var characteristic = chars.Characteristics[0];
                        var status = await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(
                            GattClientCharacteristicConfigurationDescriptorValue.Notify).AsTask();
                        WriteDebugLog($"[ConnectReset] mac={address} round={round} subscribe {uuid}: {status}");
                        characteristic.ValueChanged += OnRbCharacteristicValueChanged;
                        subscribed.Add(characteristic);
                        if (uuid == BotRxCharacteristicUuid) rx = characteristic;
                    }
                    if (rx == null)
                    {
                        WriteDebugLog($"[ConnectReset] mac={address} round={round} RX characteristic not found");
                        return;
                    }
                    var iv = await RbGetCkIvAsync(rx, address);
                    WriteDebugLog($"[ConnectReset] mac={address} round={round} IV {(iv == null ? "not received" : "received")}");
                }
            }
            finally
            {
                foreach (var characteristic in subscribed)
                {
                    characteristic.ValueChanged -= OnRbCharacteristicValueChanged;
                }
                device?.Dispose();
                if (device != null) WriteDebugLog($"[ConnectReset] mac={address} round={round} disconnected");
            }
        }
    }
}
