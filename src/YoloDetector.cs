using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Newtonsoft.Json;
using OpenCvSharp;

namespace windows_webview {

    // ============================================================
    // YOLO 物体検出（ONNX Runtime + OpenCvSharp）
    //
    //   入力: BGR 画像をモデル入力サイズへレターボックスし、RGB 0..1 の NCHW にする
    //   出力: YOLOv8 形式 [1, 4 + クラス数, N] (cx, cy, w, h, クラススコア...)
    //   DirectML を選択した GPU で試し、失敗したら CPU で実行する
    // ============================================================
    public class YoloDetector {

        public class Detection {
            public string Label { get; set; }
            public float Confidence { get; set; }
            // 元画像のピクセル座標（左上と大きさ）
            public float X { get; set; }
            public float Y { get; set; }
            public float Width { get; set; }
            public float Height { get; set; }
        }

        private const float NMS_IOU_THRESHOLD = 0.45f;
        private const int DEFAULT_INPUT_SIZE = 640;

        private readonly object _lock = new object();
        private InferenceSession _session;
        private string _sessionModelPath;
        private int _sessionDeviceId = -1;
        private int _gpuDeviceId = 0;
        private string _provider = "CPU";

        public List<Detection> Detect(Mat image, string modelPath, string[] labels, double confidence) {
            lock (_lock) {
                EnsureSession(modelPath);
                var input = _session.InputMetadata.First();
                int inH = input.Value.Dimensions[2] > 0 ? input.Value.Dimensions[2] : DEFAULT_INPUT_SIZE;
                int inW = input.Value.Dimensions[3] > 0 ? input.Value.Dimensions[3] : DEFAULT_INPUT_SIZE;

                // レターボックス（縦横比を保って縮小し、余白を灰色で埋める）
                float scale = Math.Min((float)inW / image.Width, (float)inH / image.Height);
                int newW = Math.Max(1, (int)Math.Round(image.Width * scale));
                int newH = Math.Max(1, (int)Math.Round(image.Height * scale));
                int padX = (inW - newW) / 2;
                int padY = (inH - newH) / 2;
                var pixels = new byte[inW * inH * 3];
                using (var boxed = new Mat(inH, inW, MatType.CV_8UC3, new Scalar(114, 114, 114)))
                using (var resized = image.Resize(new Size(newW, newH)))
                using (var roi = new Mat(boxed, new Rect(padX, padY, newW, newH))) {
                    resized.CopyTo(roi);
                    Marshal.Copy(boxed.Data, pixels, 0, pixels.Length);
                }
                // BGR (HWC) -> RGB (CHW) 0..1
                int plane = inW * inH;
                var data = new float[3 * plane];
                for (int i = 0; i < plane; i++) {
                    data[i] = pixels[i * 3 + 2] / 255f;
                    data[plane + i] = pixels[i * 3 + 1] / 255f;
                    data[2 * plane + i] = pixels[i * 3] / 255f;
                }
                var tensor = new DenseTensor<float>(data, new[] { 1, 3, inH, inW });

                var candidates = new List<Detection>();
                var classes = new List<int>();
                using (var results = _session.Run(new[] { NamedOnnxValue.CreateFromTensor(input.Key, tensor) })) {
                    var output = results.First().AsTensor<float>();
                    int classCount = output.Dimensions[1] - 4;
                    int count = output.Dimensions[2];
                    for (int n = 0; n < count; n++) {
                        int best = -1;
                        float bestScore = float.MinValue;
                        for (int c = 0; c < classCount; c++) {
                            float s = output[0, 4 + c, n];
                            if (s > bestScore) { bestScore = s; best = c; }
                        }
                        if (best < 0 || bestScore < confidence) continue;
                        float w = output[0, 2, n] / scale;
                        float h = output[0, 3, n] / scale;
                        candidates.Add(new Detection {
                            Label = (labels != null && best < labels.Length) ? labels[best] : best.ToString(),
                            Confidence = bestScore,
                            X = (output[0, 0, n] - padX) / scale - w / 2,
                            Y = (output[0, 1, n] - padY) / scale - h / 2,
                            Width = w,
                            Height = h
                        });
                        classes.Add(best);
                    }
                }
                return NonMaxSuppression(candidates, classes);
            }
        }

        // クラスごとに、スコアの高い順で重なりの大きい枠を除く
        private static List<Detection> NonMaxSuppression(List<Detection> candidates, List<int> classes) {
            var kept = new List<Detection>();
            var keptClasses = new List<int>();
            foreach (int i in Enumerable.Range(0, candidates.Count).OrderByDescending(i => candidates[i].Confidence)) {
                bool suppressed = false;
                for (int k = 0; k < kept.Count && !suppressed; k++) {
                    suppressed = keptClasses[k] == classes[i] && IoU(kept[k], candidates[i]) > NMS_IOU_THRESHOLD;
                }
                if (suppressed) continue;
                kept.Add(candidates[i]);
                keptClasses.Add(classes[i]);
            }
            return kept;
        }

        private static float IoU(Detection a, Detection b) {
            float x1 = Math.Max(a.X, b.X), y1 = Math.Max(a.Y, b.Y);
            float x2 = Math.Min(a.X + a.Width, b.X + b.Width), y2 = Math.Min(a.Y + a.Height, b.Y + b.Height);
            float inter = Math.Max(0, x2 - x1) * Math.Max(0, y2 - y1);
            float union = a.Width * a.Height + b.Width * b.Height - inter;
            return union <= 0 ? 0 : inter / union;
        }

        // モデルはパスごとに一度だけ読み込む（パスかデバイスが変わったら読み直す）
        private void EnsureSession(string modelPath) {
            if (_session != null && _sessionModelPath == modelPath && _sessionDeviceId == _gpuDeviceId) return;
            _session?.Dispose();
            _session = null;
            if (!File.Exists(modelPath)) {
                throw new FileNotFoundException("model not found: " + modelPath);
            }
            var util = new Util();
            try {
                var options = new SessionOptions();
                options.AppendExecutionProvider_DML(_gpuDeviceId);
                _session = new InferenceSession(modelPath, options);
                _provider = "DirectML";
            } catch (Exception ex) {
                util.MyLog("YoloDetector DirectML unavailable, using CPU: " + ex.Message);
                _session = new InferenceSession(modelPath);
                _provider = "CPU";
            }
            _sessionModelPath = modelPath;
            _sessionDeviceId = _gpuDeviceId;
            util.MyLog("YoloDetector session: " + modelPath + " provider=" + _provider);
        }

        public static string[] ParseLabels(string labelsJson) {
            return JsonConvert.DeserializeObject<string[]>(labelsJson);
        }

        public static string ToJson(List<Detection> detections) {
            return JsonConvert.SerializeObject(new { count = detections.Count, detections });
        }

        public static string MakeErrorJson(string message) {
            return JsonConvert.SerializeObject(new { error = message });
        }

        public string DetectToJson(string imagePath, string modelPath, string labelsJson, double confidence) {
            string[] labels = ParseLabels(labelsJson);
            using (var image = Cv2.ImRead(imagePath, ImreadModes.Color)) {
                if (image.Empty()) return MakeErrorJson("image could not be read: " + imagePath);
                return ToJson(Detect(image, modelPath, labels, confidence));
            }
        }

        public string DetectBase64ToJson(string base64, string modelPath, string labelsJson, double confidence) {
            string[] labels = ParseLabels(labelsJson);
            // "data:image/png;base64," のような前置きは除く
            int comma = base64.IndexOf(',');
            if (base64.StartsWith("data:") && comma >= 0) base64 = base64.Substring(comma + 1);
            using (var image = Cv2.ImDecode(Convert.FromBase64String(base64), ImreadModes.Color)) {
                if (image.Empty()) return MakeErrorJson("image could not be decoded");
                return ToJson(Detect(image, modelPath, labels, confidence));
            }
        }

        public string GetDeviceInfo() {
            lock (_lock) {
                return JsonConvert.SerializeObject(new {
                    provider = _provider,
                    deviceId = _provider == "DirectML" ? _sessionDeviceId : -1,
                    selectedDeviceId = _gpuDeviceId,
                    gpus = DxgiGpu.Enumerate()
                });
            }
        }

        // DxgiGpu の列挙にある GPU なら選択し、次の推論から使う
        public bool SetGpuDevice(int id) {
            if (!DxgiGpu.Enumerate().Any(a => a.Id == id)) return false;
            lock (_lock) {
                _gpuDeviceId = id;
            }
            return true;
        }
    }
}
