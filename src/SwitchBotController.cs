/*
 * Scans Bluetooth LE advertisements with a Windows advertisement watcher, decodes SwitchBot
 * service data and manufacturer data into one BleDeviceInfo record per address, and writes fixed
 * command bytes over GATT to drive a Bot or Plug Mini. Each received advertisement updates its
 * cached record under _lock and can push JSON through RemoteButtonEventCallback in three ways: a
 * remote button's event flag rising, a Plug Mini's on/off state changing, or the
 * advertisement-rate detector deciding that a press happened. Scan results are cleared on each
 * StartScan, but the edge flags and rate-detector state are keyed by address and kept across
 * scans. A second group of helpers writes a packet and waits for the next notify, fetches a
 * 16-byte IV, runs AES in counter mode and loads a key from switchbot_key.json. These helpers
 * share the single _rbNotifyTcs field, so only one write-and-wait can be pending at a time.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace windows_webview
{
    /// <summary>
    /// Bluetooth controller for SwitchBot devices using Windows UWP BLE API.
    /// Supports Bot (switch up/down) and Plug Mini (relay on/off).
    /// </summary>
    public partial class SwitchBotController : IDisposable
    {
        // SwitchBot GATT service and characteristic UUIDs, plus the 0xFD3D service UUID
        private static readonly Guid BotServiceUuid = new Guid("cba20d00-224d-11e6-9fb8-0002a5d5c51b");
        /// <summary>
        /// ControlAsync looks up BotServiceUuid and writes to the Rx characteristic for both Bot
        /// and Plug Mini.
        /// </summary>
        private static readonly Guid BotRxCharacteristicUuid = new Guid("cba20002-224d-11e6-9fb8-0002a5d5c51b");
        private static readonly Guid BotTxCharacteristicUuid = new Guid("cba20003-224d-11e6-9fb8-0002a5d5c51b");
        private static readonly Guid SwitchBotServiceUuid = new Guid("0000fd3d-0000-1000-8000-00805f9b34fb");

        // Command bytes for SwitchBot Bot
        private static readonly byte[] BotCommandPress = new byte[] { 0x57, 0x01, 0x00 };
        private static readonly byte[] BotCommandOn = new byte[] { 0x57, 0x01, 0x01 };
        private static readonly byte[] BotCommandOff = new byte[] { 0x57, 0x01, 0x02 };

        // Command bytes for SwitchBot Plug Mini
        private static readonly byte[] PlugMiniCommandOn = new byte[] { 0x57, 0x0F, 0x50, 0x01, 0x01, 0x80 };
        /// <summary>
        /// ControlAsync maps both "press" and "toggle" on a Plug Mini to PlugMiniCommandToggle;
        /// these shared arrays are written as they stand.
        /// </summary>
        private static readonly byte[] PlugMiniCommandOff = new byte[] { 0x57, 0x0F, 0x50, 0x01, 0x01, 0x00 };
        private static readonly byte[] PlugMiniCommandToggle = new byte[] { 0x57, 0x0F, 0x50, 0x01, 0x02, 0x80 };

        /// <summary>
        /// Holds the current watcher, or null when no scan is running; StartScan replaces it and
        /// StopScan clears it.
        /// </summary>
        private BluetoothLEAdvertisementWatcher _watcher;
        /// <summary>
        /// Keyed by the colon-separated uppercase address from FormatAddress, cleared by each
        /// StartScan, and read or written only under _lock.
        /// </summary>
        private readonly Dictionary<string, BleDeviceInfo> _scanResults = new Dictionary<string, BleDeviceInfo>();
        // Edge-trigger suppression: remember last event flag per device MAC
        private readonly Dictionary<string, bool> _lastEventFlags = new Dictionary<string, bool>();
        /// <summary>
        /// Guards _scanResults and _lastEventFlags; the rate-detector dictionary locks on itself
        /// instead.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Callback receiving JSON for remote button events and Plug Mini state changes.
        /// </summary>
        public Action<string> RemoteButtonEventCallback { get; set; }

        /// <summary>
        /// The log goes to a logs subfolder under the application's startup folder.
        /// </summary>
        private static readonly string DebugLogPath = Path.Combine(Application.StartupPath, "logs", "switchbot_debug.log");
        private static void WriteDebugLog(string message)
        {
            // Logging never throws: any I/O error, such as a locked file, is swallowed and that
            // line is lost.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(DebugLogPath));
                // Uses local time to the millisecond, so lines from one run can be ordered even
                // when frames arrive in bursts.
                var line = $"{DateTime.Now:yyyy/MM/dd HH:mm:ss.fff} {message}";
                File.AppendAllText(DebugLogPath, line + Environment.NewLine);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Starts an active BLE scan; when seconds is zero or negative, the scan runs until
        /// StopScan or Dispose is called.
        /// </summary>
        public void StartScan(int seconds)
        {
            // Stopping first ensures only one watcher is ever subscribed, so frames are not
            // processed twice.
            StopScan();

            lock (_lock)
            {
                // Only the cached device records are reset here; _lastEventFlags and the
                // rate-detector state persist, so edge and cooldown tracking carries over between
                // scans.
                _scanResults.Clear();
            }

            // Active mode asks devices for scan responses, which can carry the local name used by
            // the name fallback.
            _watcher = new BluetoothLEAdvertisementWatcher
            {
                ScanningMode = BluetoothLEScanningMode.Active
            };

            // The handler is attached before Start so no early frame is missed.
            _watcher.Received += OnAdvertisementReceived;
            _watcher.Start();

            // For example, StartScan(10) followed by StartScan(30) five seconds later leaves the
            // second scan running after the first timer fires at ten seconds.
            if (seconds > 0)
            {
                // The timed stop stops only the watcher it was set for. If a new scan has started
                // since, that new scan keeps running.
                var watcher = _watcher;
                // The continuation runs on a thread-pool thread, compares the field to the
                // captured watcher, and calls StopScan only if they are still the same.
                Task.Delay(TimeSpan.FromSeconds(seconds)).ContinueWith(_ => { if (_watcher == watcher) StopScan(); });
            }
        }

        /// <summary>
        /// Safe to call repeatedly: when no watcher is set it returns at once, which lets StartScan
        /// and Dispose call it unconditionally.
        /// </summary>
        public void StopScan()
        {
            // Copied to a local so the rest of the method works on one instance even if the field
            // changes meanwhile.
            var watcher = _watcher;
            if (watcher == null)
                return;

            try
            {
                // Unsubscribing before Stop keeps late frames from this watcher out of the
                // handler.
                watcher.Received -= OnAdvertisementReceived;
                watcher.Stop();
            }
            catch (Exception)
            {
                // Ignore errors stopping the watcher
            }
            finally
            {
                // Runs in finally, so the field is cleared even when Stop throws; the next
                // StartScan then starts from a clean slate.
                _watcher = null;
            }
        }

        /// <summary>
        /// Runs on the watcher's callback thread for every advertisement, not only SwitchBot ones,
        /// so every address heard gets an entry in _scanResults.
        /// </summary>
        private void OnAdvertisementReceived(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            // Converts the 48-bit numeric address to the same "AA:BB:CC:DD:EE:FF" form that
            // GetDeviceInfo and ParseAddress use.
            string address = FormatAddress(args.BluetoothAddress);
            string name = args.Advertisement.LocalName ?? "";
            int rssi = args.RawSignalStrengthInDBm;

            // Check for SwitchBot service data (Section Type 0x16)
            var serviceData = GetSwitchBotServiceData(args.Advertisement);

            // These defaults stand when a frame has no usable service data; state stays empty
            // unless Plug Mini manufacturer data sets it further down.
            string deviceType = "Unknown";
            string group = "";
            bool isEvent = false;
            string state = "";
            int? battery = null;

            // Service data shorter than three bytes is not decoded and leaves deviceType
            // "Unknown", which opens the name fallback below.
            if (serviceData != null && serviceData.Length >= 3)
            {
                // The top bit is masked off, so 0xE2 and 0x62 both select the remote button case.
                byte firstByte = (byte)(serviceData[0] & 0x7F);

                switch (firstByte)
                {
                    case 0x62: // 'b' - Remote Button
                    case 0x42: // 'B'
                        deviceType = "RemoteButton";
                        byte status = serviceData[1];

                        // Each low status bit adds one group letter; for example, status 0x15 sets
                        // bits 0x01 and 0x04 and gives "A,C".
                        var groups = new List<string>();
                        if ((status & 0x01) != 0) groups.Add("A");
                        if ((status & 0x02) != 0) groups.Add("B");
                        if ((status & 0x04) != 0) groups.Add("C");
                        if ((status & 0x08) != 0) groups.Add("D");
                        group = string.Join(",", groups);

                        // With status 0x15, bit 0x10 is set, so isEvent is true; bit 0x40 is
                        // clear, so state is "on".
                        isEvent = (status & 0x10) != 0;
                        state = (status & 0x40) != 0 ? "off" : "on";
                        // The top bit of the third byte is dropped, so 0xE4 gives a battery of
                        // 100.
                        battery = serviceData[2] & 0x7F;

                        Debug.WriteLine($"[SwitchBot] RemoteButton {address} status=0x{status:X2} event={isEvent} groups={group} state={state} battery={battery}");
                        
                        // Raw hex diagnostic to logs/switchbot_debug.log
                        WriteDebugLog($"[RemoteButton] addr={address} status=0x{status:X2} event={isEvent} groups={group} state={state} battery={battery} raw={BitConverter.ToString(serviceData)}");

                        // The rate detector runs here, before _lock is taken, and uses its own
                        // lock; it may fire a press even when the event flag below is unchanged.
                        ProcessRemoteButtonAdv(address, rssi);
                        break;

                    case 0x64: // 'd' - Contact Sensor
                        deviceType = "ContactSensor";
                        // The sensor cases only log here; the fields are stored later, inside the
                        // lock, from the same bytes.
                        if (serviceData.Length >= 9)
                        {
                            bool motionDetected = (serviceData[1] & 0x40) != 0;
                            int bat = serviceData[2];
                            // The mask keeps bits 1 and 2, giving 0, 2, 4 or 6; the value 6 (both
                            // bits set) falls through to "unknown".
                            int contactBits = serviceData[3] & 0b00000110;
                            string contactState =
                                contactBits == 0b000 ? "closed" :
                                contactBits == 0b010 ? "open" :
                                contactBits == 0b100 ? "timeout" :
                                "unknown";
                            bool lightLevel = (serviceData[3] & 0x01) != 0; // true=bright, false=dark
                            // Only the low four bits of the ninth byte count, so 0x1A gives 10.
                            int buttonCount = serviceData[8] & 0x0F;

                            WriteDebugLog($"[ContactSensor] addr={address} motion={motionDetected} bat={bat} state={contactState} light={lightLevel} btn={buttonCount} raw={BitConverter.ToString(serviceData)}");
                        }
                        break;

                    case 0x73: // 's' - Motion Sensor
                        deviceType = "MotionSensor";
                        if (serviceData.Length >= 9)
                        {
                            bool motionDetected = (serviceData[1] & 0x40) != 0;
                            int bat = serviceData[2];
                            bool lightLevel = (serviceData[3] & 0x01) != 0;
                            int buttonCount = serviceData[8] & 0x0F;

                            WriteDebugLog($"[MotionSensor] addr={address} motion={motionDetected} bat={bat} light={lightLevel} btn={buttonCount} raw={BitConverter.ToString(serviceData)}");
                        }
                        break;

                    case 0x67: // 'g' - Plug Mini
                    case 0x6A: // 'j' - Plug Mini v2?
                    case 0x6C: // 'l' - Plug Mini US?
                        deviceType = "PlugMini";
                        break;

                    default:
                        // An unlisted type byte still counts as decoded, so the name fallback is
                        // skipped; for example, 0x77 becomes "SwitchBot_0x77".
                        deviceType = $"SwitchBot_0x{firstByte:X2}";
                        break;
                }
            }

            // Fallback: infer device type from name
            if (deviceType == "Unknown" && !string.IsNullOrEmpty(name))
            {
                // The checks run in order, so a name containing both "switchbot" and "plug"
                // resolves to "Bot".
                string lowerName = name.ToLowerInvariant();
                if (lowerName.Contains("switchbot") || lowerName.Contains("wohand"))
                {
                    deviceType = "Bot";
                }
                else if (lowerName.Contains("plug"))
                {
                    deviceType = "PlugMini";
                }
                else if (lowerName.Contains("wobutton") || lowerName.Contains("remote"))
                {
                    deviceType = "RemoteButton";
                }
            }

            lock (_lock)
            {
                // The first frame from an address creates the record, and later frames update it
                // in place, so references returned earlier see later changes.
                if (!_scanResults.TryGetValue(address, out var existing))
                {
                    existing = new BleDeviceInfo { Address = address };
                    _scanResults[address] = existing;
                }

                // Name and RSSI are overwritten on every frame, so a frame without a local name
                // sets Name to an empty string.
                existing.Name = name;
                existing.Rssi = rssi;

                // Type, group, event and battery are updated only when the frame carried 0xFD3D
                // service data, even if empty; a name-only inference is not stored on the record.
                if (serviceData != null)
                {
                    existing.DeviceType = deviceType;
                    existing.Group = group;
                    existing.Event = isEvent;
                    existing.Battery = battery;
                    existing.ServiceDataHex = BitConverter.ToString(serviceData);

                    // Parse Contact Sensor fields if applicable
                    if (serviceData.Length >= 3)
                    {
                        // Recomputes the same masked type byte as the switch, since that local was
                        // scoped to the earlier block.
                        byte firstByte = (byte)(serviceData[0] & 0x7F);
                        if (firstByte == 0x64 && serviceData.Length >= 9)
                        {
                            existing.MotionDetected = (serviceData[1] & 0x40) != 0;
                            // For sensors, the full third byte replaces the masked battery value
                            // set a few lines above.
                            existing.Battery = serviceData[2];
                            int contactBits = serviceData[3] & 0b00000110;
                            existing.ContactState =
                                contactBits == 0b000 ? "closed" :
                                contactBits == 0b010 ? "open" :
                                contactBits == 0b100 ? "timeout" :
                                "unknown";
                            existing.LightLevel = (serviceData[3] & 0x01) != 0;
                            existing.ButtonCount = serviceData[8] & 0x0F;
                        }
                        // Parse Motion Sensor fields if applicable
                        else if (firstByte == 0x73 && serviceData.Length >= 9)
                        {
                            existing.MotionDetected = (serviceData[1] & 0x40) != 0;
                            existing.Battery = serviceData[2];
                            existing.LightLevel = (serviceData[3] & 0x01) != 0;
                            existing.ButtonCount = serviceData[8] & 0x0F;
                        }
                    }
                }

                // Parse Plug Mini manufacturer data (sequence number, power state, WiFi RSSI, power, overload)
                var mfgData = GetSwitchBotManufacturerData(args.Advertisement);
                // Manufacturer data is checked on every frame whatever the device type, so any
                // device that sends SwitchBot manufacturer data in a matching length gets power
                // fields.
                if (mfgData != null)
                {
                    existing.ManufacturerDataHex = BitConverter.ToString(mfgData);

                    // A payload of any length other than 12, or 14 starting 09 69, is rejected,
                    // and the record keeps its earlier power values.
                    if (TryParsePlugMiniManufacturerData(mfgData, out int sequence, out bool isOn, out int wifiRssi, out double? powerW, out bool? overload))
                    {
                        existing.SequenceNumber = sequence;
                        existing.WiFiRssi = wifiRssi;
                        existing.Overload = overload;
                        existing.PowerW = powerW;
                        // This overwrites any state taken from remote-button service data in the
                        // same frame.
                        state = isOn ? "on" : "off";
                    }
                }

                // Detect remote button event on the rising edge of the event flag
                if (deviceType == "RemoteButton")
                {
                    // The state is set before the event check, so the event carries this frame's state.
                    existing.State = state;
                    // Edge trigger: the callback fires only when the flag moves from false (or
                    // unseen) to true; for example, flags true, true, false, true notify on the
                    // first and fourth frames.
                    if (isEvent)
                    {
                        // A missing entry counts as false, so the first flagged frame from a new
                        // address notifies.
                        if (!_lastEventFlags.TryGetValue(address, out bool lastFlag) || !lastFlag)
                        {
                            _lastEventFlags[address] = true;
                            WriteDebugLog($"[EventTrigger] addr={address} eventFlag detected");
                            NotifyRemoteButtonEvent(existing);
                        }
                        else
                        {
                            // Writing true again has no effect, but keeps the suppress path
                            // symmetric with the trigger path.
                            _lastEventFlags[address] = true;
                            WriteDebugLog($"[EventSuppress] addr={address} already notified");
                        }
                    }
                    else
                    {
                        // A RemoteButton inferred only from its name has isEvent false, so such
                        // frames also re-arm the edge.
                        _lastEventFlags[address] = false;
                        WriteDebugLog($"[EventReset] addr={address} eventFlag cleared");
                    }
                }
                else if (deviceType == "PlugMini" || existing.DeviceType == "PlugMini")
                {
                    // A frame without service data or name keeps the type known from earlier frames.
                    // Detect Plug Mini state change as event trigger
                    if (!string.IsNullOrEmpty(state) && !string.IsNullOrEmpty(existing.State) && state != existing.State)
                    {
                        // A notify happens only when both old and new states are non-empty and
                        // differ; the first known state is stored without notifying.
                        string oldState = existing.State;
                        existing.State = state;
                        WriteDebugLog($"[EventTrigger] PlugMini {address} state changed: {oldState} -> {state}");
                        // The callback runs while _lock is held, so other threads calling
                        // GetDeviceInfo or GetScanResult wait until it returns.
                        NotifyRemoteButtonEvent(existing); // reuse same event callback
                    }
                    else if (!string.IsNullOrEmpty(state))
                    {
                        // Covers the first state seen and any repeat of the same state; neither is
                        // reported.
                        existing.State = state;
                    }
                }
                else if (!string.IsNullOrEmpty(state))
                {
                    // A frame that carries no state keeps the last one.
                    existing.State = state;
                }
            }
        }

        /// <summary>
        /// Get cached device info from the most recent scan results.
        /// </summary>
        public BleDeviceInfo GetDeviceInfo(string address)
        {
            lock (_lock)
            {
                // A null or empty address returns null rather than throwing, unlike ControlAsync.
                if (string.IsNullOrEmpty(address)) return null;
                // The live record is returned, not a copy, so its fields keep changing as frames
                // arrive.
                _scanResults.TryGetValue(address, out var info);
                return info;
            }
        }

        /// <summary>
        /// Get service data bytes (after the 0xFD3D UUID) from advertisement data sections.
        /// </summary>
        private static byte[] GetSwitchBotServiceData(BluetoothLEAdvertisement advertisement)
        {
            // Returns null when no matching section exists, and an empty array when the section
            // holds only the UUID; the caller treats the two differently.
            if (advertisement == null)
                return null;

            // Only the first 0xFD3D service-data section is used; any later ones are ignored.
            foreach (var section in advertisement.DataSections)
            {
                // Only check for Service Data (0x16) for 0xFD3D
                if (section.DataType != 0x16)
                    continue;

                var buffer = section.Data;
                // Two bytes are the minimum needed to hold the 16-bit UUID that is compared next.
                if (buffer == null || buffer.Length < 2)
                    continue;

                var sectionData = buffer.ToArray();

                // The 16-bit UUID 0xFD3D is sent little-endian, so the section begins 3D FD.
                if (sectionData.Length >= 2 &&
                    sectionData[0] == 0x3D &&
                    sectionData[1] == 0xFD)
                {
                    var rawData = BitConverter.ToString(sectionData);
                    Debug.WriteLine("[SwitchBot] Found 0xFD3D Service Data from " + advertisement.LocalName + ": " + rawData);

                    WriteDebugLog($"[FD3D] name={advertisement.LocalName} raw={rawData}");

                    // For example, a section 3D-FD-62-15-E4 returns the three bytes 62-15-E4.
                    if (sectionData.Length > 2)
                    {
                        var serviceData = new byte[sectionData.Length - 2];
                        Buffer.BlockCopy(sectionData, 2, serviceData, 0, serviceData.Length);
                        return serviceData;
                    }
                    // The empty array still marks the frame as having service data, which makes
                    // the caller overwrite the record's type, group and event fields.
                    return new byte[0];
                }
            }

            return null;
        }

        /// <summary>
        /// Parse Plug Mini manufacturer data.
        /// Supports a 14-byte payload (starting with 09 69) and a 12-byte payload.
        /// Returns power on/off state, WiFi RSSI, sequence number, and power measurements.
        /// </summary>
        private static bool TryParsePlugMiniManufacturerData(byte[] data, out int sequence, out bool isOn, out int wifiRssi, out double? powerW, out bool? overload)
        {
            // All out values are set first, so the caller sees zeros and nulls whenever this
            // returns false.
            sequence = 0;
            isOn = false;
            wifiRssi = 0;
            powerW = null;
            overload = null;

            if (data == null)
                return false;

            int offset;
            // The 14-byte form must start with 09 69; the 12-byte form is accepted from its length
            // alone.
            if (data.Length == 14 && data[0] == 0x09 && data[1] == 0x69)
            {
                offset = 8; // 14-byte format starting with 09 69
            }
            else if (data.Length == 12)
            {
                // Both layouts read six bytes from the offset, ending at index 13 or 11, which is
                // exactly the last byte, so no bounds check is needed.
                offset = 6; // 12-byte format
            }
            else
            {
                return false;
            }

            // The byte at offset + 2 is skipped; RSSI is read from offset + 3.
            sequence = data[offset];
            byte powerByte = data[offset + 1];
            // Only exactly 0x80 counts as on; any other value, including 0x81, reads as off.
            isOn = powerByte == 0x80;

            // WiFi RSSI: raw byte is signed 8-bit
            wifiRssi = (sbyte)data[offset + 3];

            // Power: 15-bit value = ((data[offset+4] & 0x7F) << 8) | data[offset+5], unit = 0.1W
            byte powerHigh = data[offset + 4];
            byte powerLow = data[offset + 5];
            // Bit 7 of the high byte is the overload flag; for example, 0x83 0xE8 gives overload
            // true and (0x03 << 8 | 0xE8) / 10 = 100.0 W.
            overload = (powerHigh & 0x80) != 0;
            powerW = (((powerHigh & 0x7F) << 8) | powerLow) / 10.0;

            return true;
        }

        /// <summary>
        /// Get SwitchBot manufacturer data (CompanyId=0x0969) from advertisement.
        /// Also logs raw section data for debugging.
        /// </summary>
        private static byte[] GetSwitchBotManufacturerData(BluetoothLEAdvertisement advertisement)
        {
            // The ManufacturerData collection is searched first; its Data buffer holds the bytes
            // after the company ID.
            if (advertisement == null)
                return null;

            // Check ManufacturerData collection first (0x0969)
            foreach (var mfgData in advertisement.ManufacturerData)
            {
                // Returns the first 0x0969 entry that has at least two bytes; shorter entries are
                // skipped and the search goes on.
                if (mfgData.CompanyId == 0x0969) // 2409 = SwitchBot
                {
                    var buffer = mfgData.Data;
                    // Falls through to the raw sections when no usable entry is found.
                    if (buffer != null && buffer.Length >= 2)
                    {
                        var data = buffer.ToArray();
                        var hex = BitConverter.ToString(data);
                        WriteDebugLog($"[MfgProperty] name={advertisement.LocalName} raw={hex}");
                        return data;
                    }
                }
            }

            // Also iterate DataSections for 0xFF Manufacturer Data
            foreach (var section in advertisement.DataSections)
            {
                // 0xFF is the manufacturer-specific data type; every such section is logged even
                // when it is not from SwitchBot.
                if (section.DataType != 0xFF)
                    continue;

                var buffer = section.Data;
                if (buffer == null || buffer.Length < 2)
                    continue;

                var data = buffer.ToArray();
                string hex = BitConverter.ToString(data);
                // Logs before the 09 69 check, so every manufacturer section heard is recorded.
                WriteDebugLog($"[MfgSection] name={advertisement.LocalName} raw={hex}");

                // SwitchBot manufacturer data starts with 09 69
                if (data.Length >= 2 && data[0] == 0x09 && data[1] == 0x69)
                {
                    // The raw section keeps its leading bytes, which matches the 14-byte layout
                    // the parser checks for.
                    return data;
                }
            }

            // Null means neither path matched; the caller then leaves the manufacturer fields
            // untouched.
            return null;
        }

        /// <summary>
        /// Serialize BleDeviceInfo to JSON and invoke the RemoteButtonEventCallback.
        /// </summary>
        private void NotifyRemoteButtonEvent(BleDeviceInfo info)
        {
            // Read once into a local so a concurrent change to the property cannot cause a null
            // call.
            var cb = RemoteButtonEventCallback;
            if (cb == null) return;
            try
            {
                // The whole device record is serialized, so the JSON shape follows BleDeviceInfo's
                // public members.
                var json = JsonConvert.SerializeObject(info);
                Debug.WriteLine("[SwitchBot] NotifyRemoteButtonEvent: " + json);
                // A throwing callback is caught and written to debug output, so one bad handler
                // does not break advertisement processing.
                cb(json);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[SwitchBot] NotifyRemoteButtonEvent failed: {ex}");
            }
        }

        /// <summary>
        /// Detects remote button presses from the advertisement rate:
        /// rule A fires on the first frame or a frame after a long silence,
        /// rule B fires when enough frames arrive within the rate window.
        /// </summary>
        private void ProcessRemoteButtonAdv(string address, int rssi)
        {
            // Local wall-clock time drives every gap and window below.
            DateTime now = DateTime.Now;
            bool fire = false;
            string rule = "";

            // Locks on the dictionary itself, separate from _lock, so detection does not block
            // scan-result readers.
            lock (_remoteButtonAdvStates)
            {
                if (!_remoteButtonAdvStates.TryGetValue(address, out var advState))
                {
                    advState = new RemoteButtonAdvState();
                    _remoteButtonAdvStates[address] = advState;
                }

                // The current frame is added before trimming, so windowCount always includes it
                // and is at least 1.
                advState.RecentFrames.Enqueue(now);
                // Drops frames more than 20 s old; for example, at t=85 with frames at 50, 75, 80
                // and 85, the frame at 50 is dropped and three remain.
                while (advState.RecentFrames.Count > 0 && (now - advState.RecentFrames.Peek()).TotalSeconds > RemoteButtonRateWindowSeconds)
                {
                    advState.RecentFrames.Dequeue();
                }
                int windowCount = advState.RecentFrames.Count;

                // -1 marks the first frame from this address, which counts as idle for rule A.
                double delta = advState.LastAdvTime == DateTime.MinValue ? -1.0 : (now - advState.LastAdvTime).TotalSeconds;
                string deltaText = delta < 0.0 ? "(first)" : $"{delta:0.000}s";
                // LastFireTime starts at MinValue, so the first fire is never blocked by the
                // cooldown.
                bool cooldownOver = (now - advState.LastFireTime).TotalSeconds >= RemoteButtonFireCooldownSeconds;

                // Rule A sets InFast even when the cooldown blocks a fire, which keeps rule B from
                // firing during the same burst.
                if (delta < 0.0 || delta >= RemoteButtonIdleThresholdSeconds)
                {
                    if (cooldownOver)
                    {
                        fire = true;
                        rule = "A(idle)";
                    }
                    if (!advState.InFast)
                    {
                        advState.InFast = true;
                        advState.FastSince = now;
                    }
                }
                else if (!advState.InFast && windowCount >= RemoteButtonRateFireCount && cooldownOver)
                {
                    fire = true;
                    rule = "B(rate)";
                    advState.InFast = true;
                    advState.FastSince = now;
                }

                // InFast clears only on a lone frame at least 45 s after it was set; for example,
                // set at t=0 and lone frame at t=75 clears it, after which frames at 80 and 85 let
                // rule B fire.
                if (advState.InFast && windowCount <= 1 && (now - advState.FastSince).TotalSeconds >= RemoteButtonFastHoldSeconds)
                {
                    advState.InFast = false;
                    WriteDebugLog($"[RemoteButtonADV] mac={address} fast-state cleared");
                }

                // LastAdvTime is updated on every frame, fired or not, so the idle gap is always
                // measured from the previous frame.
                advState.LastAdvTime = now;
                if (fire)
                {
                    advState.LastFireTime = now;
                }

                WriteDebugLog($"[RemoteButtonADV] mac={address} rssi={rssi} delta={deltaText} window={windowCount} fast={advState.InFast}{(fire ? " PRESS-CANDIDATE rule=" + rule : "")}");
            }

            // Notifying after the lock is released means the callback never runs while the
            // detector's state is locked.
            if (fire)
            {
                NotifyRemoteButtonPressed(address, now);
                if (RemoteButtonConnectResetEnabled)
                {
                    // The reset task runs on the thread pool without being awaited, so its outcome
                    // does not affect this call.
                    Task.Run(() => ConnectResetRemoteButtonAsync(address));
                }
            }
        }

        /// <summary>
        /// Fire a remoteButtonPressed event via the RemoteButtonEventCallback.
        /// </summary>
        private void NotifyRemoteButtonPressed(string address, DateTime when)
        {
            // A local copy of the callback gives the same null-safety as NotifyRemoteButtonEvent.
            var cb = RemoteButtonEventCallback;
            if (cb == null) return;
            try
            {
                // Envelope: { event, deviceMac, timestamp }
                var envelope = new
                {
                    @event = "remoteButtonPressed",
                    deviceMac = address.Replace(":", ""),
                    timestamp = when.ToString("yyyy-MM-ddTHH:mm:ss.fff")
                };
                // For example, "AA:BB:CC:DD:EE:FF" gives deviceMac "AABBCCDDEEFF"; the timestamp
                // is local time with no offset.
                var json = JsonConvert.SerializeObject(envelope);
                Debug.WriteLine("[SwitchBot] NotifyRemoteButtonPressed: " + json);
                cb(json);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[SwitchBot] NotifyRemoteButtonPressed failed: {ex}");
            }
        }

        /// <summary>
        /// Receives one notification on the RX or TX characteristic and
        /// (if a command is waiting) routes it into _rbNotifyTcs.
        /// </summary>
        private void OnRbCharacteristicValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            // Read once so that clearing the field in RbWriteAndWaitNotifyAsync's finally cannot
            // turn it null between the check and the call.
            var tcs = _rbNotifyTcs;
            var bytes = args.CharacteristicValue?.ToArray();
            if (tcs != null && bytes != null)
            {
                // TrySetResult keeps only the first notify for a pending command; extra ones are
                // ignored.
                tcs.TrySetResult(bytes);
            }
            else if (bytes != null)
            {
                WriteDebugLog($"[ConnectReset] spontaneous notify: {BitConverter.ToString(bytes)}");
            }
        }

        /// <summary>
        /// Sends the GET_CK_IV command with the loaded keyId and parses
        /// the 16-byte IV out of the response payload.
        /// </summary>
        private async Task<byte[]> RbGetCkIvAsync(GattCharacteristic rxChar, string address)
        {
            // The last byte carries the loaded key id, so EnsureRbKeyLoaded must have succeeded
            // before this is called.
            byte[] cmd = { 0x57, 0x00, 0x00, 0x00, 0x0f, 0x21, 0x03, (byte)_rbKeyId };
            var resp = await RbWriteAndWaitNotifyAsync(rxChar, cmd, 4000);
            // Needs at least 20 bytes: four status bytes of 01 00 00 00, then the 16-byte IV.
            if (resp == null || resp.Length < 20 || resp[0] != 0x01 || resp[1] != 0x00 || resp[2] != 0x00 || resp[3] != 0x00)
            {
                WriteDebugLog($"[ConnectReset] mac={address} GET_CK_IV unexpected: {(resp == null ? "(none)" : BitConverter.ToString(resp))}");
                return null;
            }

            // Copies bytes 4 to 19 of the response, leaving any bytes after that unused.
            var iv = new byte[16];
            Array.Copy(resp, 4, iv, 0, 16);
            WriteDebugLog($"[ConnectReset] mac={address} IV={BitConverter.ToString(iv)}");
            return iv;
        }

        /// <summary>
        /// Writes one packet to the RX characteristic and awaits the next notify,
        /// returning the bytes (or null on write failure / timeout).
        /// </summary>
        private async Task<byte[]> RbWriteAndWaitNotifyAsync(GattCharacteristic rxChar, byte[] payload, int timeoutMs)
        {
            // Only one waiter is held at a time, so overlapping calls would overwrite each other's
            // completion source.
            var tcs = new TaskCompletionSource<byte[]>();
            // Set before writing, so a notify that arrives while the write is still being
            // acknowledged is still captured.
            _rbNotifyTcs = tcs;
            try
            {
                var writer = new DataWriter();
                writer.WriteBytes(payload);
                // Waits for the write acknowledgement; a failed status returns null without
                // waiting for a notify.
                var writeResult = await rxChar.WriteValueAsync(writer.DetachBuffer(), GattWriteOption.WriteWithResponse).AsTask();
                if (writeResult != GattCommunicationStatus.Success)
                {
                    WriteDebugLog($"[ConnectReset] write failed: {writeResult}, payload={BitConverter.ToString(payload)}");
                    return null;
                }

                // Whichever finishes first wins; on timeout the delay wins and null is returned,
                // while the completion source stays unresolved.
                var completed = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs));
                // Reading Result is safe here because that task has already completed.
                return completed == tcs.Task ? tcs.Task.Result : null;
            }
            finally
            {
                // Cleared on every exit path, so later notifies are logged as spontaneous instead
                // of completing a finished wait.
                _rbNotifyTcs = null;
            }
        }

        /// <summary>
        /// Counter mode built from ECB: each 16-byte counter block is encrypted and XORed with the
        /// data, so encrypting and decrypting are the same call and the output length equals the
        /// input.
        /// </summary>
        private static byte[] RbAesCtr(byte[] key, byte[] iv, byte[] data)
        {
            var output = new byte[data.Length];
            // Empty input returns an empty array without creating the cipher.
            if (data.Length == 0) return output;

            // KeySize 128 requires a 16-byte key, which EnsureRbKeyLoaded produces; no padding is
            // used because only the keystream is encrypted.
            using (var aes = new AesCryptoServiceProvider { KeySize = 128, Key = key, Mode = CipherMode.ECB, Padding = PaddingMode.None })
            using (var enc = aes.CreateEncryptor())
            {
                // The IV is cloned so the caller's array is not changed by the counter increments.
                var counter = (byte[])iv.Clone();
                byte[] keystream = new byte[16];
                for (int off = 0; off < data.Length; off += 16)
                {
                    enc.TransformBlock(counter, 0, 16, keystream, 0);
                    // A final partial block uses only the first n keystream bytes; for example, 20
                    // bytes of data use 16 and then 4.
                    int n = Math.Min(16, data.Length - off);
                    for (int i = 0; i < n; i++) output[off + i] = (byte)(data[off + i] ^ keystream[i]);
                    // big-endian +1 over the 16-byte counter block
                    for (int i = 15; i >= 0; i--) { if (++counter[i] != 0) break; }
                }
            }
            return output;
        }

        /// <summary>
        /// Reads keyId + AES key from switchbot_key.json, searching the startup
        /// folder and its parent folders.
        /// </summary>
        private bool EnsureRbKeyLoaded()
        {
            // The load is tried once per instance; after the first call, the cached result is
            // returned, even if it was a failure.
            if (_rbKeyLoaded) return _rbKey != null;
            // Set before the attempt, so a missing or broken file is not searched for again until
            // a new instance is created.
            _rbKeyLoaded = true;
            try
            {
                // Walk up until we find switchbot_key.json or hit a reasonable cap.
                var probe = new DirectoryInfo(Application.StartupPath);
                // Checks the startup folder and up to seven parents, stopping early at the root.
                for (int i = 0; i < 8 && probe != null; i++, probe = probe.Parent)
                {
                    var path = Path.Combine(probe.FullName, "switchbot_key.json");
                    if (!File.Exists(path)) continue;
                    // The file must be a flat JSON object of string values; any other shape throws
                    // and is caught below.
                    var doc = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path));
                    if (doc != null && doc.TryGetValue("key_id", out var keyIdStr) && doc.TryGetValue("encryption_key", out var keyHex) && keyHex != null && keyHex.Length == 32)
                    {
                        // key_id is read as hex, so "0a" gives 10.
                        _rbKeyId = Convert.ToInt32(keyIdStr, 16);
                        // The 32 hex characters become 16 bytes, two characters each; a non-hex
                        // pair throws and leaves no key.
                        _rbKey = Enumerable.Range(0, 16).Select(x => Convert.ToByte(keyHex.Substring(x * 2, 2), 16)).ToArray();
                        WriteDebugLog($"[ConnectReset] key loaded keyId=0x{_rbKeyId:X2} file={path}");
                    }
                    else
                    {
                        WriteDebugLog($"[ConnectReset] key file invalid: {path}");
                    }
                    // The first file found ends the search whether or not it was valid, so a
                    // broken nearer file hides a valid one further up.
                    break;
                }
            }
            catch (Exception ex)
            {
                WriteDebugLog($"[ConnectReset] key load error: {ex.Message}");
                // Any load exception leaves no key, so the method returns false.
                _rbKey = null;
            }
            if (_rbKey == null) WriteDebugLog("[ConnectReset] switchbot_key.json not found; will use plain connect/disconnect");
            return _rbKey != null;
        }

        /// <summary>
        /// Get a snapshot of all devices seen in the current scan.
        /// </summary>
        public List<BleDeviceInfo> GetScanResult()
        {
            lock (_lock)
            {
                // Returns a new list, but its elements are the same live records that later frames
                // keep updating.
                return new List<BleDeviceInfo>(_scanResults.Values);
            }
        }

        /// <summary>
        /// Connects to a Bot or Plug Mini and writes the command for the given action.
        /// </summary>
        public async Task<bool> ControlAsync(string address, string action, SwitchBotDeviceType deviceType)
        {
            // A null action becomes an empty string and falls to the default case, throwing
            // ArgumentException before any Bluetooth work.
            string normalizedAction = (action ?? "").ToLowerInvariant();
            byte[] command;

            // Every device type other than PlugMini uses the Bot command set.
            if (deviceType == SwitchBotDeviceType.PlugMini)
            {
                switch (normalizedAction)
                {
                    case "on":
                        command = PlugMiniCommandOn;
                        break;
                    case "off":
                        command = PlugMiniCommandOff;
                        break;
                    case "press":
                    case "toggle":
                        command = PlugMiniCommandToggle;
                        break;
                    default:
                        throw new ArgumentException("action must be on/off/toggle for Plug Mini", nameof(action));
                }
            }
            else
            {
                switch (normalizedAction)
                {
                    case "on":
                        command = BotCommandOn;
                        break;
                    case "off":
                        command = BotCommandOff;
                        break;
                    case "press":
                        command = BotCommandPress;
                        break;
                    default:
                        throw new ArgumentException("action must be on/off/press for Bot", nameof(action));
                }
            }

            // Parsed outside the try, so a malformed address throws instead of returning false.
            ulong bluetoothAddress = ParseAddress(address);
            BluetoothLEDevice device = null;
            try
            {
                // Returns false when Windows cannot produce a device for the address; WinRT
                // exceptions from this and later calls propagate.
                device = await BluetoothLEDevice.FromBluetoothAddressAsync(bluetoothAddress).AsTask();
                if (device == null)
                    return false;

                // A missing service or a failed lookup returns false rather than throwing.
                var services = await device.GetGattServicesForUuidAsync(BotServiceUuid).AsTask();
                if (services.Status != GattCommunicationStatus.Success || services.Services.Count == 0)
                    return false;

                // Only the first matching service is used; it is disposed when the block exits.
                using (var service = services.Services[0])
                {
                    var chars = await service.GetCharacteristicsForUuidAsync(BotRxCharacteristicUuid).AsTask();
                    if (chars.Status != GattCommunicationStatus.Success || chars.Characteristics.Count == 0)
                        return false;

                    var rx = chars.Characteristics[0];
                    var writer = new DataWriter();
                    writer.WriteBytes(command);
                    // Success means the write was acknowledged at the GATT level, not that the
                    // device carried out the action.
                    var result = await rx.WriteValueWithResultAsync(writer.DetachBuffer()).AsTask();
                    return result.Status == GattCommunicationStatus.Success;
                }
            }
            finally
            {
                // Disposed on every path, including early false returns and exceptions.
                device?.Dispose();
            }
        }

        /// <summary>
        /// Accepts colon- or dash-separated hex, or bare hex; for example, "AA:BB:CC:DD:EE:FF"
        /// becomes 0xAABBCCDDEEFF.
        /// </summary>
        private static ulong ParseAddress(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
                throw new ArgumentException("address is required", nameof(address));

            string hex = address.Replace(":", "").Replace("-", "");
            // Non-hex text throws FormatException, and more than 16 hex digits throws
            // OverflowException.
            return ulong.Parse(hex, NumberStyles.HexNumber);
        }

        /// <summary>
        /// Inverse of ParseAddress for 48-bit addresses; for example, 0xAABBCCDDEEFF becomes
        /// "AA:BB:CC:DD:EE:FF".
        /// </summary>
        private static string FormatAddress(ulong address)
        {
            // On a little-endian host, such as Windows on x86, x64 or ARM, the lowest byte comes
            // first, so taking six bytes and reversing them puts the most significant byte first.
            byte[] bytes = BitConverter.GetBytes(address);
            return string.Join(":", bytes.Take(6).Reverse().Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// Only the scan is stopped; cached results and event state stay in memory.
        /// </summary>
        public void Dispose()
        {
            StopScan();
        }

        // ConnectionReset state
        private bool _connectResetActive;
        /// <summary>
        /// The one pending write-and-wait, or null when nothing is waiting;
        /// OnRbCharacteristicValueChanged completes it.
        /// </summary>
        private TaskCompletionSource<byte[]> _rbNotifyTcs;
        /// <summary>
        /// True once a load has been attempted, whether or not it succeeded.
        /// </summary>
        private bool _rbKeyLoaded;
        /// <summary>
        /// Parsed from the hex key_id and sent as the last byte of the GET_CK_IV command.
        /// </summary>
        private int _rbKeyId;
        /// <summary>
        /// Sixteen key bytes, or null when no valid key file was found.
        /// </summary>
        private byte[] _rbKey;

        /// <summary>
        /// Per-device state machine for remote button advertisement-rate
        /// detection.
        /// </summary>
        private sealed class RemoteButtonAdvState
        {
            public bool InFast;                                       // fast state active
            public DateTime LastAdvTime = DateTime.MinValue;          // for silence/delta detection
            public DateTime LastFireTime = DateTime.MinValue;         // cooldown gate
            public DateTime FastSince = DateTime.MinValue;            // for InFast auto-decay
            public readonly Queue<DateTime> RecentFrames = new Queue<DateTime>(); // rule B sliding window
        }
        /// <summary>
        /// Keyed by formatted address; entries are never removed, so every remote button heard
        /// keeps its timing state for the instance's lifetime.
        /// </summary>
        private readonly Dictionary<string, RemoteButtonAdvState> _remoteButtonAdvStates = new Dictionary<string, RemoteButtonAdvState>();

        // Thresholds for advertisement-rate detection.
        private const double RemoteButtonIdleThresholdSeconds = 45.0;
        /// <summary>
        /// Frames within a 20 s window count toward rule B, which needs three of them; the 45 s
        /// values set the idle gap for rule A, the minimum time between fires and the hold before
        /// InFast can clear.
        /// </summary>
        private const double RemoteButtonRateWindowSeconds = 20.0;
        private const int RemoteButtonRateFireCount = 3;
        private const double RemoteButtonFastHoldSeconds = 45.0;
        private const double RemoteButtonFireCooldownSeconds = 45.0;

        /// <summary>
        /// Enables the ConnectionReset + reconnect run after each detected
        /// remoteButtonPressed event. Off by default.
        /// </summary>
        public bool RemoteButtonConnectResetEnabled { get; set; } = false;
    }
}
