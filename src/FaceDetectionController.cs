using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using OpenCvSharp;

namespace windows_webview {
    public class FaceDetectionController {

        private const int WIDTH_FACEDETECT = 320;
        private const int HEIGHT_FACEDETECT = 240;
        private const int LOOP_INTERVAL_MS = 200; // 1秒に5回

        private static readonly string CascadePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "haarcascade_frontalface_default.xml");

        // (callback, json) をページのコールバックへ渡す
        private readonly Action<string, string> _notify;

        private volatile bool _detectRunning = false;
        private volatile bool _detectCancelRequest = false;
        private volatile bool _notOpenCamera = false;

        private string _callback = "";
        private bool _isFlipY = false;
        // 前回通知した顔の数 (変化時のみ通知する)
        private int _lastCount = -1;

        public FaceDetectionController(Action<string, string> notify) {
            _notify = notify ?? throw new ArgumentNullException("notify");
        }

        /// <summary>カスケードファイルがあれば顔検知を使える</summary>
        public bool Enabled => File.Exists(CascadePath);

        public bool Start(string callback, bool isFlipY) {
            var util = new Util();
            util.MyLog("FaceDetectionController.Start(" + callback + ", " + isFlipY + ") start");

            if (_detectRunning) {
                Stop();
            }

            _callback = callback;
            _isFlipY = isFlipY;
            _lastCount = -1;
            _detectCancelRequest = false;
            _notOpenCamera = false;

            RunDetectionLoop();

            int count = 50;
            while (!_detectRunning && !_notOpenCamera && (count-- > 0)) {
                System.Threading.Thread.Sleep(LOOP_INTERVAL_MS);
            }
            bool retval = _detectRunning;
            util.MyLog("FaceDetectionController.Start() end: " + retval.ToString());
            return retval;
        }

        public bool Stop() {
            var util = new Util();
            util.MyLog("FaceDetectionController.Stop() start");

            bool retval = _detectRunning;
            _callback = "";
            if (!_detectCancelRequest) {
                _detectCancelRequest = true;
            }
            int count = 30;
            while (_detectRunning && (count-- > 0)) {
                System.Threading.Thread.Sleep(LOOP_INTERVAL_MS);
            }
            util.MyLog("FaceDetectionController.Stop() end");
            return retval;
        }

        private void RunDetectionLoop() {
            Task.Run(() => {
                var util = new Util();
                try {
                    using (var cap = new VideoCapture(0))
                    using (var imgSrc = new Mat()) {
                        if (!cap.IsOpened()) {
                            util.MyLog("FaceDetectionController camera not opened");
                            _notOpenCamera = true;
                            return;
                        }
                        using (var cascade = new CascadeClassifier(CascadePath)) {
                            cap.FrameWidth = WIDTH_FACEDETECT;
                            cap.FrameHeight = HEIGHT_FACEDETECT;
                            _detectRunning = true;

                            while (true) {
                                cap.Read(imgSrc);
                                if (!imgSrc.Empty()) {
                                    ProcessFrame(cascade, imgSrc);
                                }
                                System.Threading.Thread.Sleep(LOOP_INTERVAL_MS);
                                if (_detectCancelRequest) {
                                    _detectCancelRequest = false;
                                    break;
                                }
                            }
                            _detectRunning = false;
                        }
                    }
                } catch (Exception ex) {
                    util.MyLog("FaceDetectionController exception: " + ex.Message);
                    _detectRunning = false;
                }
                util.MyLog("FaceDetectionController task end");
            });
        }

        private void ProcessFrame(CascadeClassifier cascade, Mat imgSrc) {
            using (var gray = new Mat()) {
                Cv2.CvtColor(imgSrc, gray, ColorConversionCodes.BGR2GRAY);
                if (_isFlipY) {
                    Cv2.Flip(gray, gray, FlipMode.X);
                }
                Rect[] faces = cascade.DetectMultiScale(gray);
                if (faces.Length == _lastCount) {
                    return; // 変化なし
                }
                _lastCount = faces.Length;
                var json = JsonConvert.SerializeObject(new {
                    count = faces.Length,
                    faces = faces.Select(f => new { x = f.X, y = f.Y, width = f.Width, height = f.Height })
                });
                new Util().MyLog("FaceDetectionController.Notify: " + json);
                if (string.IsNullOrEmpty(_callback)) return;
                _notify(_callback, json);
            }
        }
    }
}
