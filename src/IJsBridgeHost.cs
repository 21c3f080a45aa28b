using System;

namespace windows_webview
{
    /// <summary>
    /// JsObject から見たホスト（メインウィンドウ）の機能
    /// </summary>
    public interface IJsBridgeHost
    {
        // ページ・ナビゲーション
        string GetUrl();
        string GetTopUrl();
        void LoadUrl(string url);
        void GoBack();
        void Finish();
        string ConvAppPath(string path);
        string ConvAppUrl(string url);
        void ShowSpinner(bool visible);

        // UI スレッド（Control と同じ形）
        IAsyncResult BeginInvoke(Delegate method, params object[] args);
        bool InvokeRequired { get; }

        // Windows
        IntPtr FindWindowByName(string className, string windowName);
        IntPtr SendWindowMessage(IntPtr hWnd, int msg, int wParam, int lParam);
        void ShowTaskbar(bool show);
        void ShowTopmost(bool topmost);
        void SendKey(byte code);
        string CultureToKlid(string locale);
        void SetKeyboardLayout(string klid);

        // サブフレーム動画・音量
        void OpenSubFrameVideo(int x, int y, int w, int h, float scale, string url);
        void SetSubFrameVideo(string url);
        void CloseSubFrameVideo();
        void SetSubFrameVideoVisibility(bool visible);
        void SetVolume(int volume);
        int GetVolume();
        int GetDefaultVolume();

        // 顔検知・YOLO
        void StartFaceDetectCamera(string callback, bool isFlipY);
        void StopFaceDetectCamera();
        bool UseFaceDetect { get; }
        bool StartYoloDetectCamera(string callback, string modelPath, string labelsJson, double confidence);
        bool StopYoloDetectCamera();

        // SwitchBot
        void SwitchBotStartScan(int seconds);
        void SwitchBotStopScan();
        string SwitchBotGetScanResult();
        bool SwitchBotControl(string address, string action);
        bool SwitchBotPlugMiniControl(string address, string action);
        string SwitchBotGetDeviceInfo(string address);
        void SetSwitchBotRemoteCallback(string callback);
    }
}
