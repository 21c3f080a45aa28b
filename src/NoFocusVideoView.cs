using System.Windows.Forms;
using LibVLCSharp.WinForms;

namespace windows_webview
{
    /// <summary>
    /// フォーカスを受け取らない VideoView
    /// </summary>
    public class NoFocusVideoView : VideoView
    {
        public NoFocusVideoView()
        {
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
        }
    }
}
