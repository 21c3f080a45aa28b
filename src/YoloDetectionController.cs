/*
 * Runs camera object detection on a background task and reports changes to a JavaScript callback
 * through the supplied script delegate. Start stores the settings, launches the loop and blocks up
 * to 50 × 200 ms until the task opens the camera or flags that it could not; Stop clears the
 * callback, raises a cancel flag and waits up to 30 × 200 ms. Each frame is rotated to the screen
 * orientation, run through the detector, and reported only when per-label counts change. The
 * threads share state through volatile flags and the settings fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using OpenCvSharp;

namespace windows_webview {
    public class YoloDetectionController {

        private const int WIDTH_YOLODETECT = 320;
        private const int HEIGHT_YOLODETECT = 240;
        private const int LOOP_INTERVAL_MS = 200; // 1秒に5回

        private readonly Control _host;
        private readonly Action<string> _executeScript;

        /// <summary>
        /// Set by the task once the camera is open and cleared when it exits; Start and Stop poll
        /// it.
        /// </summary>
        private volatile bool _detectRunning = false;
        private volatile bool _detectCancelRequest = false;
        private volatile bool _notOpenCamera = false;

        private readonly YoloDetector _detector = new YoloDetector();

        /// <summary>
        /// An empty callback silences Notify, so clearing it in Stop suppresses reports from a loop
        /// that is still finishing.
        /// </summary>
        private string _callback = "";
        private string _modelPath = "";
        private string _labelsJson = "";
        private double _confidence = 0.5;

        // 前回通知したラベル集合のシグネチャ (変化時のみ通知する)
        private string _lastSignature = "";

        public YoloDetectionController(Control host, Action<string> executeScript) {
            _host = host ?? throw new ArgumentNullException("host");
            _executeScript = executeScript ?? throw new ArgumentNullException("executeScript");
        }

        public bool Start(string callback, string modelPath, string labelsJson, double confidence) {
            var util = new Util();
            util.MyLog("YoloDetectionController.Start(" + callback + ", " + modelPath + ") start");

            // A running loop is stopped first; that Stop clears _callback, which is why the new
            // values are assigned afterwards.
            if (_detectRunning) {
                Stop();
            }

            _callback = callback;
            _modelPath = modelPath;
            _labelsJson = labelsJson;
            _confidence = confidence;
            _lastSignature = "";
            // Clears a flag that an earlier Stop may have left raised when no loop was running,
            // which would otherwise end the new loop after its first frame.
            _detectCancelRequest = false;
            _notOpenCamera = false;

            RunDetectionLoop();

            int count = 50;
            // If the task throws before setting either flag, for example while creating the
            // capture, the wait runs its full ten seconds and Start returns false.
            while (!_detectRunning && !_notOpenCamera && (count-- > 0)) {
                System.Threading.Thread.Sleep(LOOP_INTERVAL_MS);
            }
            bool retval = _detectRunning;
            util.MyLog("YoloDetectionController.Start() end: " + retval.ToString());
            return retval;
        }

        public bool Stop() {
            var util = new Util();
            util.MyLog("YoloDetectionController.Stop() start");

            bool retval = _detectRunning;
            _callback = "";
            if (!_detectCancelRequest) {
                _detectCancelRequest = true;
            }
            int count = 30;
            // Gives up after about six seconds, so a slow detection can leave the task still
            // running when Stop returns.
            while (_detectRunning && (count-- > 0)) {
                System.Threading.Thread.Sleep(LOOP_INTERVAL_MS);
            }
            util.MyLog("YoloDetectionController.Stop() end");
            return retval;
        }

        private void RunDetectionLoop() {
            Task.Run(() => {
                var util = new Util();
                try {
                    using (var cap = new VideoCapture(0)) {
                        using (var imgSrc = new Mat()) {
                            if (!cap.IsOpened()) {
                                util.MyLog("YoloDetectionController camera not opened");
                                _notOpenCamera = true;
                                return;
                            }
                            cap.FrameWidth = WIDTH_YOLODETECT;
                            cap.FrameHeight = HEIGHT_YOLODETECT;
                            _detectRunning = true;

                            string[] labels = null;
                            try {
                                // On a parse error labels stays null: the loop keeps reading
                                // frames and honoring cancellation but never detects, and the
                                // error is reported once.
                                labels = YoloDetector.ParseLabels(_labelsJson);
                            } catch (Exception ex) {
                                util.MyLog("YoloDetectionController labels parse exception: " + ex.Message);
                                Notify(YoloDetector.MakeErrorJson("labels parse error: " + ex.Message));
                            }

                            while (true) {
                                cap.Read(imgSrc);
                                if (!imgSrc.Empty() && (labels != null)) {
                                    ProcessFrame(imgSrc, labels);
                                }
                                System.Threading.Thread.Sleep(LOOP_INTERVAL_MS);
                                // Checked once per iteration after the pause, so stopping can take
                                // up to one detection plus 200 ms.
                                if (_detectCancelRequest) {
                                    _detectCancelRequest = false;
                                    break;
                                }
                            }
                            _detectRunning = false;
                        }
                    }
                } catch (Exception ex) {
                    util.MyLog("YoloDetectionController exception: " + ex.Message);
                    _detectRunning = false;
                }
                util.MyLog("YoloDetectionController task end");
            });
        }

        private void ProcessFrame(Mat imgSrc, string[] labels) {
            var util = new Util();
            try {
                // Rotation is done in place, so working on a clone leaves the capture buffer
                // untouched for the next Read.
                using (Mat img = imgSrc.Clone()) {
                    RotateByScreenOrientation(img);
                    List<YoloDetector.Detection> detections = _detector.Detect(img, _modelPath, labels, _confidence);
                    string signature = MakeSignature(detections);
                    // Two person detections followed by two person detections give the same
                    // signature, so moved boxes or changed scores are not reported.
                    if (signature == _lastSignature) {
                        return; // 変化なし
                    }
                    _lastSignature = signature;
                    Notify(YoloDetector.ToJson(detections));
                }
            } catch (Exception ex) {
                util.MyLog("YoloDetectionController.ProcessFrame exception: " + ex.Message);
                Notify(YoloDetector.MakeErrorJson(ex.Message));
                _lastSignature = ""; // 次回推論で変化と判定させる
            }
        }

        private static void RotateByScreenOrientation(Mat img) {
            int angle;
            switch (SystemInformation.ScreenOrientation) {
                case ScreenOrientation.Angle90: angle = 90; break;
                case ScreenOrientation.Angle180: angle = 180; break;
                case ScreenOrientation.Angle270: angle = 270; break;
                default: angle = 0; break;
            }
            if (angle == 0) return;

            // Integer halves give the pivot, so a 320 × 240 frame turns about (160, 120); the
            // output keeps the input size, so at 90 or 270 degrees part of the image falls outside
            // the frame.
            var center = new Point2f(img.Width / 2, img.Height / 2);
            using (Mat trans = Cv2.GetRotationMatrix2D(center, angle, 1.0)) {
                Cv2.WarpAffine(img, img, trans, img.Size());
            }
        }

        // ラベル集合のシグネチャ: 件数が同じでも別物体を検出したと判定できるように
        // (label, count) の組を label 順で連結する
        private static string MakeSignature(List<YoloDetector.Detection> detections) {
            var sb = new StringBuilder();
            // Detections dog, person, person give dog:1;person:2; and an empty list gives an empty
            // string, which matches the initial signature, so a run that starts with nothing
            // detected sends no report until something appears.
            foreach (var g in detections.GroupBy(d => d.Label).OrderBy(g => g.Key)) {
                sb.Append(g.Key).Append(':').Append(g.Count()).Append(';');
            }
            return sb.ToString();
        }

        private void Notify(string json) {
            var util = new Util();
            util.MyLog("YoloDetectionController.Notify: " + json);
            if (string.IsNullOrEmpty(_callback)) return;

            // JS にはエスケープ済み文字列を渡す
            string arg = json.Replace("\\", "\\\\").Replace("'", "\\'");
            // Backslashes are doubled before quotes are escaped so the new escapes are not doubled
            // again, turning it's into it\'s; the callback name goes in verbatim, so it must be a
            // valid JavaScript expression, and the typeof guard skips the call when it is not a
            // function.
            string script = "if(typeof " + _callback + " == 'function') { " + _callback + "('" + arg + "'); }";
            _executeScript(script);
        }
    }
}
