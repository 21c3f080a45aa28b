/*
 * Builds the inputs the job tests feed the program and reads back what it leaves behind. Ble
 * formats 64-bit addresses as colon-separated hex, wraps payload bytes as service-data sections or
 * manufacturer data, and announces them through the advertisement watcher. It also registers
 * connectable peripherals whose RX characteristic the tests inspect afterwards. Yolo draws
 * single-rectangle PNGs and checks detection boxes, and Logs decrypts today's log file line by
 * line.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Newtonsoft.Json.Linq;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Xunit;

namespace windows_webview.Tests
{
    /// <summary>The device side of the Bluetooth stand-in: SwitchBot advertisements and peripherals.</summary>
    public static class Ble
    {
        public static readonly Guid BotService = new Guid("cba20d00-224d-11e6-9fb8-0002a5d5c51b");
        public static readonly Guid BotRx = new Guid("cba20002-224d-11e6-9fb8-0002a5d5c51b");
        public static readonly Guid BotTx = new Guid("cba20003-224d-11e6-9fb8-0002a5d5c51b");

        public static string Address(ulong address)
        {
            // Takes the low six bytes of the little-endian GetBytes result and reverses them so
            // the most significant byte comes first; for example 0xA1 gives 00:00:00:00:00:A1.
            return string.Join(":", BitConverter.GetBytes(address).Take(6).Reverse().Select(b => b.ToString("X2")));
        }

        /// <summary>0xFD3D service data (section type 0x16)</summary>
        public static object Service(params byte[] data)
        {
            // The two leading bytes are 0xFD3D in little-endian order, so callers pass only the
            // payload after it; an empty call yields a section with just those two bytes.
            return new BluetoothLEAdvertisementDataSection(0x16, new byte[] { 0x3D, 0xFD }.Concat(data).ToArray().AsBuffer());
        }

        /// <summary>SwitchBot manufacturer data (company 0x0969)</summary>
        public static object Maker(params byte[] data)
        {
            return new BluetoothLEManufacturerData(0x0969, data.AsBuffer());
        }

        public static void Advertise(ulong address, string name, params object[] parts)
        {
            var advertisement = new BluetoothLEAdvertisement { LocalName = name };
            foreach (var part in parts)
            {
                // Manufacturer data goes to its own list, and every other part is cast to a data
                // section, so passing any other type throws InvalidCastException.
                if (part is BluetoothLEManufacturerData maker) advertisement.ManufacturerData.Add(maker);
                else advertisement.DataSections.Add((BluetoothLEAdvertisementDataSection)part);
            }
            BluetoothLEAdvertisementWatcher.Advertise(address, -60, advertisement);
        }

        /// <summary>a Bot or Plug Mini in reach; returns its RX characteristic</summary>
        public static GattCharacteristic Peripheral(ulong address)
        {
            var rx = new GattCharacteristic(BotRx);
            // The device is registered under the address with one service holding both
            // characteristics; only RX is returned, since tests read what the program wrote to it.
            BluetoothLEDevice.Register(address, new BluetoothLEDevice(address, new GattDeviceService(BotService, rx, new GattCharacteristic(BotTx))));
            return rx;
        }
    }

    /// <summary>Images and the tiny test model (data/make_model.py) for the YOLO jobs.</summary>
    public static class Yolo
    {
        public const string ModelPath = "%APP%/data/tiny_yolo.onnx";

        public static string Image(int width, int height, Rectangle area, Color color)
        {
            // Each call writes into a fresh temporary folder, so two images made in one test never
            // overwrite each other.
            string path = Path.Combine(Host.TempDir(), "image.png");
            using (var bmp = new Bitmap(width, height))
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Black);
                using (var brush = new SolidBrush(color)) g.FillRectangle(brush, area);
                bmp.Save(path, ImageFormat.Png);
            }
            return path;
        }

        public static void AssertBox(JToken detection, string label, float x, float y, float width, float height)
        {
            Assert.Equal(label, (string)detection["Label"]);
            // The trailing 1 is the decimal precision, so each coordinate has to match only to one
            // decimal place.
            Assert.Equal(x, (float)detection["X"], 1);
            Assert.Equal(y, (float)detection["Y"], 1);
            Assert.Equal(width, (float)detection["Width"], 1);
            Assert.Equal(height, (float)detection["Height"], 1);
        }
    }

    public static class Logs
    {
        /// <summary>today's encrypted log, decrypted</summary>
        public static string TodayText()
        {
            var util = new Util();
            // The file name comes from the current date; each non-empty line is decrypted on its
            // own and the results are rejoined with newlines.
            string file = Path.Combine(util.GetLogsPath(), "log_" + DateTime.Now.ToString("yyyyMMdd") + ".dat");
            return string.Join("\n", File.ReadAllLines(file).Where(l => l.Length > 0).Select(l => util.Decrypt(l, Util.AesKey)));
        }
    }
}
