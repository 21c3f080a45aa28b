/*
 * Plain data holder describing one Bluetooth LE device as seen in advertisements: identity, signal
 * strength, classification and decoded sensor readings, with no behavior of its own.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Bluetooth.Advertisement;
using System.Collections.Concurrent;

namespace windows_webview {
    public class BleDeviceInfo {

        public string Address { get; set; }
        public string Name { get; set; }
        public int Rssi { get; set; }
        public bool Event { get; set; }
        /// <summary>
        /// DeviceType, Group and State start at defaults, so consumers get Unknown or an empty
        /// string rather than null; Address, Name and the hex fields have no default and start
        /// null.
        /// </summary>
        public string DeviceType { get; set; } = "Unknown";
        public string Group { get; set; } = "";
        public string State { get; set; } = "";
        public int? Battery { get; set; }
        public string ServiceDataHex { get; set; }
        public string ManufacturerDataHex { get; set; }
        // Shelly Plus Plug US サービスデータ由来（未デコード時はnull）
        public double? PowerW { get; set; }
        public bool? Overload { get; set; }
        public int? SequenceNumber { get; set; }
        public int? WiFiRssi { get; set; }
        // Shelly BLU Motion BTHome由来（未デコード時はnull）
        public bool? MotionDetected { get; set; }
        public string ContactState { get; set; }
        public bool? LightLevel { get; set; }
        public int? ButtonCount { get; set; }
    }
}
