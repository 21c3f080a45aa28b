/*
 * Tests the window, media, device, model, speech and network jobs of the page bridge. Each test
 * calls sticktv methods through Host as page script would, then checks window controls, written
 * bytes, executed scripts or returned JSON. Most checks poll with Host.WaitFor, because the
 * program reacts later on its UI thread, in media players or in background work. The tests lean on
 * the Ble and Yolo helpers, on Loopback for free ports, and on recorded lists such as
 * ExecutedScripts, WrittenValues and the synthesizer's spoken and cancelled texts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Speech.Synthesis;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using LibVLCSharp.Shared;
using LibVLCSharp.WinForms;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;
using StandIns;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Xunit;

namespace windows_webview.Tests
{
    public partial class JobTests
    {
        [Fact]
        public void J13_sub_frame_web_window()
        {
            // The first four numbers are left, top, width and height, matching the bounds expected
            // below; the fifth argument is passed as 1 and the page path uses %APP%.
            _host.Page(js => js.openSubFrameWindow(10, 20, 200, 100, 1, "%APP%/sub.html"));
            WebView2 sub = null;
            // The sub window is found as a WebView2 child control of the main web view, and the
            // wait holds until it has loaded a page ending in /sub.html.
            Assert.True(Host.WaitFor(() => _host.Ui(() => (sub = _host.Form.WebView.Controls.OfType<WebView2>().FirstOrDefault())?.CoreWebView2?.Source.EndsWith("/sub.html") == true)));
            // %APP% is expanded to the application folder and turned into a file URL, as
            // convAppUrl does in J05.
            Assert.StartsWith("file://", sub.CoreWebView2.Source);
            Assert.IsType<JsObject>(sub.CoreWebView2.HostObjects["sticktv"]);
            // Mono の X11 は作りたての子ウィンドウの大きさを一時 1x1 と報告することがある
            Assert.True(Host.WaitFor(() => _host.Ui(() => sub.Bounds) == new System.Drawing.Rectangle(10, 20, 200, 100)));

            _host.Page(js => js.evalSubwindow("subCall()"));
            // evalSubwindow runs the script in the sub window's own page, not in the main one.
            Assert.True(Host.WaitFor(() => sub.CoreWebView2.ExecutedScripts.Contains("subCall()")));
            // サブウィンドウのブリッジは、メインではなくサブウィンドウ自身のページで判定する
            var subSticktv = (JsObject)sub.CoreWebView2.HostObjects["sticktv"];
            // The sub page is a file URL, which the allowed list admits. Once the sub window moves
            // to an outside host, its bridge answers null while the main page's bridge still
            // works.
            Assert.Equal("0.9.3,---", _host.Ui(() => subSticktv.getAppVersion()));
            _host.Ui(() => sub.CoreWebView2.Navigate("https://outside.example/"));
            Assert.Null(_host.Ui(() => subSticktv.getAppVersion()));
            Assert.Equal("0.9.3,---", _host.Page(js => js.getAppVersion()));
            _host.Page(js => js.setSubFrameWindowVisibility(false));
            Assert.True(Host.WaitFor(() => !_host.Ui(() => sub.Visible)));
            _host.Page(js => js.closeSubFrameWindow());
            // Closing must both dispose the control and remove it from the main web view, so later
            // tests start with no sub window.
            Assert.True(Host.WaitFor(() => _host.Ui(() => sub.IsDisposed && !_host.Form.WebView.Controls.Contains(sub))));
        }

        [Fact]
        public void J14_sub_frame_video_plays_ends_with_replay_overlay_and_replays()
        {
            string video = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "short.ogv");
            // The video view, its buttons and the spinner live in the web view's parent panel, not
            // inside the web view.
            var panel = _host.Ui(() => _host.Form.WebView.Parent);
            try
            {
                // 動画の無いときに隠しても、次の動画の終わりにオーバーレイが出る
                _host.Page(js => js.setSubFrameVideoVisibility(false));
                _host.Page(js => js.openSubFrameVideo(0, 0, 320, 240, 1, video));
                var view = _host.Ui(() => panel.Controls.OfType<NoFocusVideoView>().Single());
                // Three buttons must sit beside the open video; the checks after finally require
                // that closing removes them all.
                Assert.Equal(3, _host.Ui(() => panel.Controls.OfType<Button>().Count()));
                Assert.NotNull(view.MediaPlayer);

                // 終わるとリプレイ用のオーバーレイが出る
                OverlayForm overlay = null;
                // Polls up to 20 s for a visible owned overlay, which appears when the short clip
                // reaches its end.
                Assert.True(Host.WaitFor(() => (overlay = _host.Ui(() => _host.Form.OwnedForms.OfType<OverlayForm>().FirstOrDefault(f => f.Visible))) != null, 20000));
                // クリックで最初から再生し直す
                _host.Ui(() => typeof(OverlayForm).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(overlay, new object[] { EventArgs.Empty }));
                // The protected OnClick was raised through reflection as a user click would; the
                // overlay must hide at once and come back when the replayed clip ends again.
                Assert.False(_host.Ui(() => overlay.Visible));
                Assert.True(Host.WaitFor(() => _host.Ui(() => overlay.Visible), 20000));

                _host.Page(js => js.setSubFrameVideoVisibility(false));
                // Hiding the view is synchronous, unlike the player state checks that follow.
                Assert.False(_host.Ui(() => view.Visible));

                // 2 回隠しても一時停止のまま
                _host.Page(js => js.setSubFrameVideo(video));
                Assert.True(Host.WaitFor(() => view.MediaPlayer.IsPlaying));
                _host.Page(js => js.setSubFrameVideoVisibility(false));
                // Hiding a playing video pauses it; the second hide must not toggle it back to
                // playing.
                Assert.True(Host.WaitFor(() => view.MediaPlayer.State == VLCState.Paused));
                _host.Page(js => js.setSubFrameVideoVisibility(false));
                // Gives a wrongly resumed player time to show a state change before the check.
                System.Threading.Thread.Sleep(1000);
                Assert.Equal(VLCState.Paused, view.MediaPlayer.State);

                // 隠れている間に終わった動画は、表示するとオーバーレイを出す
                _host.Page(js => js.setSubFrameVideo(video));
                Assert.True(Host.WaitFor(() => view.MediaPlayer.State == VLCState.Ended, 20000));
                // Allows time for an overlay to appear on its own after the end; it must stay
                // hidden until the view is shown again.
                System.Threading.Thread.Sleep(300);
                Assert.False(_host.Ui(() => overlay.Visible));
                _host.Page(js => js.setSubFrameVideoVisibility(true));
                // Showing checks the ended state straight away, so no wait is needed here.
                Assert.True(_host.Ui(() => overlay.Visible));
            }
            finally
            {
                // The video is closed in finally so a failed step does not leave a player and
                // buttons for later tests.
                _host.Page(js => js.closeSubFrameVideo());
            }
            Assert.Empty(_host.Ui(() => panel.Controls.OfType<NoFocusVideoView>().ToList()));
            Assert.Empty(_host.Ui(() => panel.Controls.OfType<Button>().ToList()));
        }

        [Fact]
        public void J15_volume_reports_no_default_until_one_is_set()
        {
            // Per the test name, -1 is the answer while no default volume has been set.
            Assert.Equal(-1, _host.Page(js => js.getDefaultVolume()));
        }

        [Fact]
        public void J16_loading_spinner()
        {
            // Single assumes the spinner is the only Label in the panel; another label there would
            // make it throw.
            var spinner = _host.Ui(() => _host.Form.WebView.Parent.Controls.OfType<Label>().Single());
            _host.Page(js => js.showLoading());
            Assert.True(Host.WaitFor(() => _host.Ui(() => spinner.Visible)));
            _host.Page(js => js.hideLoading());
            Assert.True(Host.WaitFor(() => !_host.Ui(() => spinner.Visible)));
        }

        [Fact]
        public void J17_window_and_os()
        {
            _host.Page(js => js.showTopmost(true));
            Assert.True(_host.Ui(() => _host.Form.TopMost));
            _host.Page(js => js.showTopmost(false));
            Assert.False(_host.Ui(() => _host.Form.TopMost));

            // Called directly rather than through the page: ja_JP maps to the string 00000411 and
            // an unknown culture gives null.
            Assert.Equal("00000411", _host.Form.CultureToKlid("ja_JP"));
            Assert.Null(_host.Form.CultureToKlid("xx_YY"));

            // A copy of sleep under a unique name lets killProcess find the process by that name
            // without touching other processes; chmod makes the copy executable.
            string sleeper = Path.Combine(Host.TempDir(), "wwvsleeper");
            File.Copy("/bin/sleep", sleeper);
            Process.Start("chmod", "+x " + sleeper).WaitForExit();
            using (var process = Process.Start(sleeper, "30"))
            {
                _host.Page(js => js.killProcess("wwvsleeper"));
                // Passing means the process was ended long before its 30-second sleep ran out.
                Assert.True(process.WaitForExit(5000));
            }
        }

        [Fact]
        public void J18_device_identity()
        {
            string mac = _host.Page(js => js.getMacAddress());
            // The address is upper-case hex pairs joined by colons, or the word UNKNOWN; the
            // device ID and IMEI calls return the same string.
            Assert.Matches("^(([0-9A-F]{2}:)*[0-9A-F]{2}|UNKNOWN)$", mac);
            Assert.Equal(mac, _host.Page(js => js.getDeviceId()));
            Assert.Equal(mac, _host.Page(js => js.getIMEI()));
            Assert.Equal("unknown", _host.Page(js => js.getUniqid()));
            Assert.Equal("0.9.3,---", _host.Page(js => js.getAppVersion()));
        }

        [Fact]
        public void J19_logs_are_encrypted_and_decoded()
        {
            // A unique marker keeps the search from matching text left by earlier runs.
            string marker = "marker-" + Guid.NewGuid().ToString("N");
            _host.Page(js => js.log(marker));
            string logs = new Util().GetLogsPath();
            string today = Path.Combine(logs, "log_" + DateTime.Now.ToString("yyyyMMdd") + ".dat");
            // The day's file must not hold the marker in plain text; decodeLogs then writes a
            // decode_ text file for the same date that does.
            Assert.DoesNotContain(marker, File.ReadAllText(today));
            _host.Page(js => js.decodeLogs());
            Assert.Contains(marker, File.ReadAllText(Path.Combine(logs, "decode_" + DateTime.Now.ToString("yyyyMMdd") + ".txt")));
        }

        [Fact]
        public void J20_ble_scan_reports_parsed_devices()
        {
            // The scan must report a successful start; results are read while it runs and it is
            // stopped in finally.
            Assert.True(_host.Page(js => js.bleScanStart(0)));
            try
            {
                Ble.Advertise(0xA1, "WoButton", Ble.Service(0x62, 0x11, 0x55));
                Ble.Advertise(0xA2, "WoHand", Ble.Service());
                // The four advertisements are a button, a bot with empty service data, a plug with
                // manufacturer data and a contact sensor; their expected fields are the assertions
                // that follow.
                Ble.Advertise(0xA3, "WoPlug", Ble.Service(0x67, 0x00, 0x00), Ble.Maker(0, 0, 0, 0, 0, 0, 0x07, 0x80, 0x00, 0xC4, 0x81, 0x2C));
                Ble.Advertise(0xA4, "WoContact", Ble.Service(0x64, 0x40, 0x5A, 0x03, 0, 0, 0, 0, 0x02));
                var result = JArray.Parse(_host.Page(js => js.bleScanResult()));
                var button = result.Single(d => (string)d["Address"] == Ble.Address(0xA1));
                Assert.Equal("RemoteButton", (string)button["DeviceType"]);
                Assert.Equal("A", (string)button["Group"]);
                Assert.True((bool)button["Event"]);
                Assert.Equal(85, (int)button["Battery"]);
                Assert.Equal("Bot", (string)result.Single(d => (string)d["Address"] == Ble.Address(0xA2))["DeviceType"]);
                // The plug is read by address through the device-info call, which returns one JSON
                // object rather than the scan array.
                var plug = JObject.Parse(_host.Page(js => js.switchBotGetDeviceInfo(Ble.Address(0xA3))));
                Assert.Equal("PlugMini", (string)plug["DeviceType"]);
                Assert.Equal("on", (string)plug["State"]);
                Assert.Equal(30.0, (double)plug["PowerW"]);
                var contact = result.Single(d => (string)d["Address"] == Ble.Address(0xA4));
                Assert.Equal("ContactSensor", (string)contact["DeviceType"]);
                Assert.Equal("open", (string)contact["ContactState"]);
                Assert.Equal(90, (int)contact["Battery"]);
            }
            finally
            {
                Assert.True(_host.Page(js => js.bleScanStop()));
            }
            // After the stop, a new advertisement must not be added to the results.
            Ble.Advertise(0xA5, "WoHand");
            Assert.DoesNotContain(Ble.Address(0xA5), _host.Page(js => js.bleScanResult()));
        }

        [Fact]
        public void J21_switchbot_control_writes_command_bytes()
        {
            // Each peripheral's RX characteristic keeps every written value, so the test compares
            // the last command bytes sent.
            var bot = Ble.Peripheral(0xB1);
            var plug = Ble.Peripheral(0xB2);
            Assert.True(_host.Page(js => js.switchBotOn(Ble.Address(0xB1))));
            Assert.Equal(new byte[] { 0x57, 0x01, 0x01 }, bot.WrittenValues.Last());
            Assert.True(_host.Page(js => js.switchBotPlugMiniToggle(Ble.Address(0xB2))));
            Assert.Equal(new byte[] { 0x57, 0x0F, 0x50, 0x01, 0x02, 0x80 }, plug.WrittenValues.Last());
            // With WriteStatus set to Unreachable the plug-off call must return false; 0xBF was
            // never registered, so turning it off fails as well.
            plug.WriteStatus = GattCommunicationStatus.Unreachable;
            Assert.False(_host.Page(js => js.switchBotPlugMiniOff(Ble.Address(0xB2))));
            Assert.False(_host.Page(js => js.switchBotOff(Ble.Address(0xBF))));
        }

        [Fact]
        public void J22_switchbot_events_reach_the_page_callback()
        {
            // Registers the name of a page function; the script run later calls it only if it is a
            // function.
            Assert.True(_host.Page(js => js.setSwitchBotRemoteCallback("onRemote")));
            _host.Page(js => js.bleScanStart(0));
            try
            {
                Ble.Advertise(0xC1, "WoButton", Ble.Service(0x62, 0x12, 0x50));
                string pressed = _host.WaitForScript("remoteButtonPressed");
                Assert.StartsWith("if(typeof onRemote == 'function') { onRemote('", pressed);
                // The device address appears in the event payload without colons.
                Assert.Contains("\"deviceMac\":\"" + Ble.Address(0xC1).Replace(":", "") + "\"", pressed);
                Assert.NotNull(_host.WaitForScript("\"Group\":\"B\""));
            }
            finally
            {
                _host.Page(js => js.bleScanStop());
                // Clearing the callback name keeps later tests from receiving these events.
                _host.Page(js => js.setSwitchBotRemoteCallback(""));
            }
        }

        [Fact]
        public void J23_yolo_detects_on_image_files_and_base64()
        {
            string labels = "[\"red\",\"blue\"]";
            // Each image is a 64x64 black square with one filled quarter, red at the top left and
            // blue at the bottom right, so each should give one box over its quarter.
            string red = Yolo.Image(64, 64, new System.Drawing.Rectangle(0, 0, 32, 32), System.Drawing.Color.Red);
            string blue = Yolo.Image(64, 64, new System.Drawing.Rectangle(32, 32, 32, 32), System.Drawing.Color.Blue);
            var first = JObject.Parse(_host.Page(js => js.yoloDetectImage(red, Yolo.ModelPath, labels, 0.5)));
            Assert.Equal(1, (int)first["count"]);
            Yolo.AssertBox(first["detections"][0], "red", 0, 0, 32, 32);
            // The second image goes in as a data URL to cover the base64 path with the same model
            // and labels.
            string base64 = "data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(blue));
            var second = JObject.Parse(_host.Page(js => js.yoloDetectBase64(base64, Yolo.ModelPath, labels, 0.5)));
            Assert.Equal(1, (int)second["count"]);
            Yolo.AssertBox(second["detections"][0], "blue", 32, 32, 32, 32);
        }

        [Fact]
        public void J24_yolo_camera_reports_no_camera()
        {
            // Without a camera both start and stop answer false.
            Assert.False(_host.Page(js => js.startYoloDetect("onYolo", Yolo.ModelPath, "[\"red\"]", 0.5)));
            Assert.False(_host.Page(js => js.stopYoloDetect()));
        }

        [Fact]
        public void J25_yolo_device_is_cpu_here()
        {
            var info = JObject.Parse(_host.Page(js => js.getYoloDeviceInfo()));
            Assert.Equal("CPU", (string)info["provider"]);
            Assert.Empty((JArray)info["gpus"]);
            // With no GPU listed, choosing device 0 is refused.
            Assert.False(_host.Page(js => js.setYoloGpuDevice(0)));
        }

        [Fact]
        public void J26_face_detection_without_a_camera()
        {
            Assert.True(_host.Page(js => js.enableFaceDetect()));
            // The stopwatch bounds start and stop together when no camera opens; the failure shows
            // only in today's log.
            var watch = Stopwatch.StartNew();
            _host.Page(js => js.startFaceDetect("onFace", true));
            _host.Page(js => js.stopFaceDetect());
            Assert.True(watch.ElapsedMilliseconds < 8000);
            Assert.Contains("FaceDetectionController camera not opened", Logs.TodayText());
        }

        [Fact]
        public void J27_text_to_speech()
        {
            _host.Page(js => js.startTTS("first words"));
            _host.Page(js => js.startTTS("second words"));
            // Starting a second text cancels the first; stopping cancels the current one and
            // leaves nothing being spoken.
            Assert.Equal("second words", SpeechSynthesizer.SpeakingTexts.Last());
            Assert.Contains("first words", SpeechSynthesizer.CancelledTexts);
            _host.Page(js => js.stopTTS());
            Assert.Empty(SpeechSynthesizer.SpeakingTexts);
            Assert.Contains("second words", SpeechSynthesizer.CancelledTexts);
        }

        [Fact]
        public void J28_openai_proxy()
        {
            // The server listens on a free loopback port with one model name and one accepted key.
            using (var server = new OpenAiServer(Loopback.FreePort(), "tiny", "key-1").Start())
            {
                string messages = "[{\"role\":\"user\",\"content\":\"hello 'there'\"}]";
                Assert.Equal("tiny", (string)JObject.Parse(_host.Page(js => js.openaiModels(server.BaseUrl, "key-1")))["data"][0]["id"]);
                // A trailing slash on the base URL must still reach the same endpoint.
                var chat = JObject.Parse(_host.Page(js => js.openaiChat(server.BaseUrl + "/", "key-1", "tiny", messages)));
                Assert.Equal("hello 'there'", (string)chat["choices"][0]["message"]["content"]);

                _host.Page(js => js.asyncOpenaiChat(server.BaseUrl, "key-1", "tiny", messages, "onChat"));
                string script = _host.WaitForScript("onChat(");
                // Single quotes are backslash-escaped in the script that calls the page callback,
                // so they cannot end its quoted argument.
                Assert.Contains("hello \\'there\\'", script);

                // Failures come back as JSON whose error field starts with the HTTP status: 401
                // for a wrong key, 404 for an unknown model.
                Assert.StartsWith("{\"error\":\"HTTP 401: ", _host.Page(js => js.openaiChat(server.BaseUrl, "wrong", "tiny", messages)));
                Assert.StartsWith("{\"error\":\"HTTP 404: ", _host.Page(js => js.openaiChat(server.BaseUrl, "key-1", "other", messages)));
            }
        }

        [Fact]
        public void J29_update_check_fails_back_to_the_app()
        {
            _host.Page(js => js.updateCheck());
            Form dialog = null;
            // The failed update is reported in a message box, found among the open forms by its
            // title within 30 s.
            Assert.True(Host.WaitFor(() => (dialog = _host.Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "アップデート"))) != null, 30000));
            // Mono の MessageBox は本文をフィールドに持つ
            Assert.Contains("アップデートに失敗しました", (string)dialog.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dialog));
            // The dialog is closed so it does not stay open across later tests.
            _host.Ui(() => dialog.Close());
        }

        [Fact]
        public void J30_demo_extension_request_reports_the_server_error()
        {
            // Per the test name, the answer starts with an error prefix carrying the server's
            // error.
            Assert.StartsWith("error: ", _host.Page(js => js.requestDemoExtension("name, mail, reason")));
        }

        [Fact]
        public void J31_fixed_answers_of_the_pc_edition()
        {
            // These calls return fixed values whatever argument is passed.
            Assert.Equal("640x480", _host.Page(js => js.getPhotoSize("x.jpg")));
            Assert.Equal("result", _host.Page(js => js.execBin("ls")));
            Assert.Equal("dir", _host.Page(js => js.getFilesDir()));
            Assert.Equal("", _host.Page(js => js.getFcmToken()));
            Assert.False(_host.Page(js => js.useBackKey()));
            Assert.Equal(0, _host.Page(js => js.showToast("toast")));
        }
    }
}
