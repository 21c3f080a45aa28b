/*
 * Tests the domain rules, preference storage, SwitchBot advertisement parsing and commands, and
 * YOLO detection against a shared host and simulated Bluetooth input. Every class is in the "host"
 * collection, so xUnit runs them one after another, and the classes that take a Host share the one
 * instance. Tests that change shared state, such as the allowed domain list or the current page,
 * restore it in a finally block so that later tests see the starting setup. The SwitchBot tests
 * build a fresh controller per test, feed it advertisement frames through Ble.Advertise, and read
 * results back as JSON.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Windows.Devices.Bluetooth;
using Xunit;

namespace windows_webview.Tests
{
    /// <summary>The rules and error paths that the jobs rest on.</summary>
    [Collection("host")]
    public class DomainRuleTests
    {
        /// <summary>
        /// Shared across the collection, so any navigation done here must be undone before the test
        /// ends.
        /// </summary>
        private readonly Host _host;

        public DomainRuleTests(Host host)
        {
            _host = host;
        }

        [Fact]
        public void Allowed_domains_fixed_subdomains_wildcards_and_files()
        {
            Assert.True(DemoLicenseManager.IsAllowedDomain("www.vendor.example", "https"));
            Assert.True(DemoLicenseManager.IsAllowedDomain("shop.allowed.example", "https"));
            Assert.True(DemoLicenseManager.IsAllowedDomain("ALLOWED.example", "http"));
            Assert.False(DemoLicenseManager.IsAllowedDomain("notallowed.example", "https"));
            Assert.True(DemoLicenseManager.IsAllowedDomain("kiosk.local", "http"));
            Assert.False(DemoLicenseManager.IsAllowedDomain("mykiosk.local", "http"));
            Assert.True(DemoLicenseManager.IsAllowedDomain("", "file"));
            Assert.False(DemoLicenseManager.IsAllowedDomain("", "https"));
            try
            {
                DemoLicenseManager.SetAllowedDomains(null);
                Assert.False(DemoLicenseManager.IsAllowedDomain("", "file"));
                Assert.False(DemoLicenseManager.IsAllowedDomain("allowed.example", "https"));
                Assert.True(DemoLicenseManager.IsAllowedDomain("vendor.example", "https"));
            }
            finally
            {
                // Restores the list that the other assertions expect; without this, later tests in
                // the collection would run with no extra domains.
                DemoLicenseManager.SetAllowedDomains(new[] { "allowed.example", "kiosk.*", "file://" });
            }
        }

        [Fact]
        public void Pages_gate_the_bridge_by_their_address()
        {
            try
            {
                // Each allowed page gets the real bridge answer, here the version string.
                foreach (var page in new[] { "https://meltara.jp/x", "file:///tmp/page.html", "http://kiosk.lan/" })
                {
                    _host.Navigate(page);
                    Assert.Equal("0.9.3,---", _host.Page(js => js.getAppVersion()));
                }
                // A look-alike suffix host and plain http to an https-only domain are both
                // refused, as are pages with no usable host. The version call then yields null,
                // and the YOLO call returns error JSON instead of running.
                foreach (var page in new[] { "about:blank", "not a url", "https://meltara.jp.evil.example/", "http://meltara.jp/x" })
                {
                    _host.Navigate(page);
                    Assert.Null(_host.Page(js => js.getAppVersion()));
                    Assert.Equal("{\"error\":\"domain not allowed\"}", _host.Page(js => js.getYoloDeviceInfo()));
                }
            }
            finally
            {
                // Returns the shared host to its top page so that other tests start from the same
                // address.
                _host.Navigate(Host.TopUrl);
            }
        }
    }

    [Collection("host")]
    public class PreferenceRuleTests
    {
        private readonly Host _host;

        public PreferenceRuleTests(Host host)
        {
            _host = host;
        }

        [Fact]
        public void Unwritten_keys_read_empty_and_init_resets_page_keys()
        {
            // Fresh GUID keys are never written, so these show the defaults: empty string, "0" and
            // "false".
            Assert.Equal("", _host.Page(js => js.getPreferenceString("never", Guid.NewGuid().ToString("N"))));
            Assert.Equal("0", _host.Page(js => js.getPreferenceInt("never", Guid.NewGuid().ToString("N"))));
            Assert.Equal("false", _host.Page(js => js.getPreferenceBoolean("never", Guid.NewGuid().ToString("N"))));

            // 読んだだけのキーも、後から値の型で書ける
            _host.Page(js => js.getPreferenceInt("r", "later"));
            _host.Page(js => js.setPreferenceInt("r", "later", 7));
            Assert.Equal("7", _host.Page(js => js.getPreferenceInt("r", "later")));

            // Writes a string preference, a page variable and an int under the page keys, then
            // checks that initPreference empties all three. The top URL survives the reset.
            _host.Page(js => js.setPreferenceString("r", "name", "value"));
            _host.Page(js => js.setVar("rkey", "rvalue"));
            _host.Page(js => js.initPreference());
            Assert.Equal("", _host.Page(js => js.getPreferenceString("r", "name")));
            Assert.Equal("0", _host.Page(js => js.getPreferenceInt("r", "later")));
            Assert.Equal("", _host.Page(js => js.getPreferenceString("", "json")));
            Assert.Equal(Host.TopUrl, _host.Form.GetTopUrl());
        }
    }

    [Collection("host")]
    public class SwitchBotRuleTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new class instance per test, so each test gets its own controller and
        /// event list, disposed after the test.
        /// </summary>
        private readonly SwitchBotController _controller = new SwitchBotController();
        private readonly List<string> _events = new List<string>();

        public SwitchBotRuleTests()
        {
            // The callback may run on the scan's thread, so the list is locked both here and in
            // Count.
            _controller.RemoteButtonEventCallback = json => { lock (_events) _events.Add(json); };
            // Starts scanning so that Ble.Advertise frames reach the controller.
            _controller.StartScan(0);
        }

        public void Dispose()
        {
            _controller.Dispose();
        }

        private JObject Device(ulong address)
        {
            // Turns the device info object into JSON so that fields can be read by name, and a
            // missing field reads as null.
            return JObject.FromObject(_controller.GetDeviceInfo(Ble.Address(address)));
        }

        private int Count(string text)
        {
            lock (_events) return _events.Count(e => e.Contains(text));
        }

        [Fact]
        public void Service_data_types_and_fields()
        {
            // The type and every asserted field come from these three service-data bytes alone.
            // The name is empty.
            Ble.Advertise(0xD1, "", Ble.Service(0xE2, 0x4F, 0xFF));
            var button = Device(0xD1);
            Assert.Equal("RemoteButton", (string)button["DeviceType"]);
            Assert.Equal("A,B,C,D", (string)button["Group"]);
            Assert.Equal("off", (string)button["State"]);
            Assert.Equal(127, (int)button["Battery"]);

            Ble.Advertise(0xD2, "", Ble.Service(0x73, 0x40, 0x64, 0x01, 0, 0, 0, 0, 0x13));
            var motion = Device(0xD2);
            Assert.Equal("MotionSensor", (string)motion["DeviceType"]);
            Assert.True((bool)motion["MotionDetected"]);
            Assert.True((bool)motion["LightLevel"]);
            Assert.Equal(3, (int)motion["ButtonCount"]);
            Assert.Equal(100, (int)motion["Battery"]);

            // Only the byte at index 3 changes across these cases, and it alone selects the
            // contact state.
            foreach (var (bits, state) in new[] { (0x00, "closed"), (0x04, "timeout"), (0x06, "unknown") })
            {
                Ble.Advertise(0xD3, "", Ble.Service(0x64, 0, 50, (byte)bits, 0, 0, 0, 0, 0));
                Assert.Equal(state, (string)Device(0xD3)["ContactState"]);
            }

            // An unknown type byte is reported as SwitchBot_0x48. With empty or one-byte service
            // data, the type falls back to what the name or that byte gives.
            Ble.Advertise(0xD4, "", Ble.Service(0x48, 0, 0));
            Assert.Equal("SwitchBot_0x48", (string)Device(0xD4)["DeviceType"]);
            Ble.Advertise(0xD5, "My Plug", Ble.Service());
            Assert.Equal("PlugMini", (string)Device(0xD5)["DeviceType"]);
            Ble.Advertise(0xD6, "Remote", Ble.Service(0x01));
            Assert.Equal("RemoteButton", (string)Device(0xD6)["DeviceType"]);
            // サービスデータの無いフレームは種別も状態も変えない
            Ble.Advertise(0xD4, "WoHand");
            Assert.Equal("SwitchBot_0x48", (string)Device(0xD4)["DeviceType"]);
            Assert.Equal("WoHand", (string)Device(0xD4)["Name"]);
            Ble.Advertise(0xD1, "");
            Assert.Equal("off", (string)Device(0xD1)["State"]);
        }

        [Fact]
        public void Plug_mini_manufacturer_formats_and_state_change_events()
        {
            // 12 バイト形式（オフセット 6）
            Ble.Advertise(0xE1, "", Ble.Service(0x67, 0, 0), Ble.Maker(0, 0, 0, 0, 0, 0, 0x05, 0x80, 0, 0xC4, 0x00, 0x64));
            // These values are consistent with sequence 0x05 at offset 6, 0xC4 read as a signed
            // byte giving -60, and the last two bytes, 0x0064 = 100, giving 10.0 W at tenths. The
            // first sighting of a device raises no event, so the count is 0.
            var plug = Device(0xE1);
            Assert.Equal(5, (int)plug["SequenceNumber"]);
            Assert.Equal("on", (string)plug["State"]);
            Assert.Equal(-60, (int)plug["WiFiRssi"]);
            Assert.Equal(10.0, (double)plug["PowerW"]);
            Assert.False((bool)plug["Overload"]);
            Assert.Equal(0, Count("PlugMini"));

            // 09 69 で始まる 14 バイト形式（オフセット 8）、0xFF セクションで届く
            var section = new Windows.Devices.Bluetooth.Advertisement.BluetoothLEAdvertisementDataSection(0xFF,
                System.Runtime.InteropServices.WindowsRuntime.WindowsRuntimeBufferExtensions.AsBuffer(
                    new byte[] { 0x09, 0x69, 0, 0, 0, 0, 0, 0, 0x06, 0x00, 0, 0xD0, 0x80, 0x0A }));
            // The same device now reports a different layout with state off. This on-to-off change
            // raises exactly one event.
            Ble.Advertise(0xE1, "", Ble.Service(0x67, 0, 0), section);
            plug = Device(0xE1);
            Assert.Equal(6, (int)plug["SequenceNumber"]);
            Assert.Equal("off", (string)plug["State"]);
            Assert.Equal(1.0, (double)plug["PowerW"]);
            Assert.True((bool)plug["Overload"]);
            Assert.Equal(1, Count("\"State\":\"off\""));

            // PlugMini と分かった機器は、メーカーデータだけのフレームでも状態の変化を知らせる
            Ble.Advertise(0xE1, "", Ble.Maker(0, 0, 0, 0, 0, 0, 0x07, 0x80, 0, 0xC4, 0x00, 0x64));
            Ble.Advertise(0xE1, "", Ble.Maker(0, 0, 0, 0, 0, 0, 0x08, 0x00, 0, 0xC4, 0x00, 0x64));
            // Only the seq 7 to seq 8 change, from on to off, adds an off event. The total becomes
            // 2, although these frames carry no service data.
            Assert.Equal(2, Count("\"State\":\"off\""));

            // 他の長さは読まない
            Ble.Advertise(0xE2, "", Ble.Service(0x67, 0, 0), Ble.Maker(0, 0, 0x80));
            // A three-byte maker payload matches neither layout, so power is left unset.
            Assert.Null((double?)Device(0xE2)["PowerW"]);
        }

        [Fact]
        public void Remote_button_event_flag_is_edge_triggered_and_presses_are_rate_limited()
        {
            // The same flagged frame twice gives one event, because the event fires on the flag's
            // rising edge, not on every frame that carries it.
            Ble.Advertise(0xF1, "", Ble.Service(0x62, 0x11, 0x50));
            Ble.Advertise(0xF1, "", Ble.Service(0x62, 0x11, 0x50));
            Assert.Equal(1, Count("\"Event\":true"));
            // Clearing the flag and setting it again gives the second edge.
            Ble.Advertise(0xF1, "", Ble.Service(0x62, 0x01, 0x50));
            Ble.Advertise(0xF1, "", Ble.Service(0x62, 0x51, 0x50));
            Assert.Equal(2, Count("\"Event\":true"));
            // イベントはそれを起こしたフレームの状態を持つ
            Assert.Equal(1, Count("\"State\":\"on\""));
            Assert.Equal(1, Count("\"State\":\"off\""));
            // 最初のフレームで押下と判定し、続くフレームはクールダウン中
            Assert.Equal(1, Count("remoteButtonPressed"));
        }

        /// <summary>
        /// The first scan is timed and the second is not. The 1.5 s sleep lets the first timer run
        /// out, and the later frame must still be seen. That works only if the timer stops its own
        /// watcher and not the one that replaced it.
        /// </summary>
        [Fact]
        public void A_timed_scan_stops_only_its_own_watcher()
        {
            _controller.StartScan(1);
            _controller.StartScan(0);
            System.Threading.Thread.Sleep(1500);
            Ble.Advertise(0xF3, "WoHand");
            Assert.NotNull(_controller.GetDeviceInfo(Ble.Address(0xF3)));
        }

        [Fact]
        public async Task Control_commands_bytes_and_argument_errors()
        {
            // Records every value written to the device at this address.
            var rx = Ble.Peripheral(0xAABBCCDDEE01);
            var cases = new (string action, SwitchBotDeviceType type, byte[] bytes)[]
            {
                ("off", SwitchBotDeviceType.Bot, new byte[] { 0x57, 0x01, 0x02 }),
                ("PRESS", SwitchBotDeviceType.Bot, new byte[] { 0x57, 0x01, 0x00 }),
                ("on", SwitchBotDeviceType.PlugMini, new byte[] { 0x57, 0x0F, 0x50, 0x01, 0x01, 0x80 }),
                ("off", SwitchBotDeviceType.PlugMini, new byte[] { 0x57, 0x0F, 0x50, 0x01, 0x01, 0x00 }),
                ("press", SwitchBotDeviceType.PlugMini, new byte[] { 0x57, 0x0F, 0x50, 0x01, 0x02, 0x80 }),
            };
            foreach (var c in cases)
            {
                // Dash-separated addresses and upper-case actions are both accepted. Each case
                // checks the exact command bytes last written.
                Assert.True(await _controller.ControlAsync("AA-BB-CC-DD-EE-01", c.action, c.type));
                Assert.Equal(c.bytes, rx.WrittenValues.Last());
            }
            // An unknown action or an empty address throws before writing, which the count of 5
            // (one per case) confirms.
            await Assert.ThrowsAsync<ArgumentException>(() => _controller.ControlAsync("AA:BB:CC:DD:EE:01", "toggle", SwitchBotDeviceType.Bot));
            await Assert.ThrowsAsync<ArgumentException>(() => _controller.ControlAsync("", "on", SwitchBotDeviceType.Bot));
            Assert.Equal(5, rx.WrittenValues.Count);
        }

        [Fact]
        public void Connect_reset_connects_and_drops_twice_when_enabled()
        {
            // Registers a fake device at 0xF9. With the reset off, a button frame causes no
            // connection.
            var device = new BluetoothLEDevice(0xF9);
            BluetoothLEDevice.Register(0xF9, device);
            Ble.Advertise(0xF9, "", Ble.Service(0x62, 0x01, 0x50));
            Assert.Equal(0, device.ConnectCount);

            _controller.RemoteButtonConnectResetEnabled = true;
            // The same fake is registered under a second address, so its counters show the reset's
            // two connects and two drops. WaitFor polls because the reset runs asynchronously.
            BluetoothLEDevice.Register(0xFA, device);
            Ble.Advertise(0xFA, "", Ble.Service(0x62, 0x01, 0x50));
            Assert.True(Host.WaitFor(() => device.DisconnectCount == 2));
            Assert.Equal(2, device.ConnectCount);
        }
    }

    [Collection("host")]
    public class YoloRuleTests
    {
        private const string Labels = "[\"red\",\"blue\"]";
        private readonly Host _host;
        private readonly YoloDetector _detector = new YoloDetector();
        /// <summary>
        /// A small ONNX model copied beside the test binaries. Detect calls the detector directly,
        /// while Bad_input goes through the page bridge.
        /// </summary>
        private readonly string _model = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "tiny_yolo.onnx");

        public YoloRuleTests(Host host)
        {
            _host = host;
        }

        private JObject Detect(string image, double confidence, string labels = Labels)
        {
            return JObject.Parse(_detector.DetectToJson(image, _model, labels, confidence));
        }

        [Fact]
        public void Confidence_threshold_and_suppression_of_overlapping_boxes()
        {
            // A dark-red square scores 0.4: below the 0.5 threshold, above 0.3.
            string dim = Yolo.Image(64, 64, new Rectangle(0, 0, 32, 32), Color.FromArgb(102, 0, 0));
            Assert.Equal(0, (int)Detect(dim, 0.5)["count"]);
            var low = Detect(dim, 0.3);
            Assert.Equal(1, (int)low["count"]);
            Assert.Equal(0.4, (double)low["detections"][0]["Confidence"], 2);
            // 重なる 2 つ目の枠（スコア 0.36）は抑制され、閾値を下げても同じ
            Assert.Equal(1, (int)Detect(dim, 0.01)["detections"].Count(d => (string)d["Label"] == "red"));
        }

        [Fact]
        public void Letterbox_maps_boxes_back_to_source_pixels()
        {
            string wide = Yolo.Image(64, 32, new Rectangle(0, 0, 32, 32), Color.Red);
            var result = Detect(wide, 0.5);
            Assert.Equal(2, (int)result["count"]);
            // Sorting by Y gives a fixed order for the two boxes, since detection order is not
            // asserted.
            var boxes = result["detections"].OrderBy(d => (float)d["Y"]).ToList();
            Yolo.AssertBox(boxes[0], "red", 0, -16, 32, 32);
            Yolo.AssertBox(boxes[1], "red", 0, 16, 32, 32);
        }

        [Fact]
        public void Labels_that_run_short_give_the_class_index()
        {
            string blue = Yolo.Image(64, 64, new Rectangle(32, 32, 32, 32), Color.Blue);
            // With one label or with labels "null", class 1 has no name, so its index is used as
            // the label.
            Assert.Equal("1", (string)Detect(blue, 0.5, "[\"red\"]")["detections"][0]["Label"]);
            Assert.Equal("1", (string)Detect(blue, 0.5, "null")["detections"][0]["Label"]);
        }

        [Fact]
        public void Bad_input_gives_error_json()
        {
            string text = Path.Combine(Host.TempDir(), "not-an-image.png");
            File.WriteAllText(text, "text");
            string image = Yolo.Image(64, 64, new Rectangle(0, 0, 32, 32), Color.Red);
            // Each bad input gives a JSON error string instead of an exception. The inputs are a
            // text file with an image name, malformed label JSON, a missing model, and invalid
            // base64.
            Assert.StartsWith("{\"error\":\"image could not be read", _host.Page(js => js.yoloDetectImage(text, Yolo.ModelPath, Labels, 0.5)));
            Assert.StartsWith("{\"error\":", _host.Page(js => js.yoloDetectImage(image, Yolo.ModelPath, "[red", 0.5)));
            Assert.StartsWith("{\"error\":", _host.Page(js => js.yoloDetectImage(image, "%APP%/data/missing.onnx", Labels, 0.5)));
            Assert.StartsWith("{\"error\":", _host.Page(js => js.yoloDetectBase64("data:image/png;base64,@@@", Yolo.ModelPath, Labels, 0.5)));
            // "AAAA" is valid base64 that decodes to three zero bytes, which is not an image, so
            // the error is about decoding the image rather than the base64.
            Assert.StartsWith("{\"error\":\"image could not be decoded", _host.Page(js => js.yoloDetectBase64("AAAA", Yolo.ModelPath, Labels, 0.5)));
        }
    }
}
