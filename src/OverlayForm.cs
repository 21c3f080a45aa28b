using System;
using System.Drawing;
using System.Windows.Forms;

namespace windows_webview
{
    /// <summary>
    /// 動画終了時に動画の上へ重ねるリプレイ用の枠なしウィンドウ（フォーカスを奪わない）
    /// </summary>
    public class OverlayForm : Form
    {
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WS_EX_TOOLWINDOW = 0x00000080;

        /// <summary>
        /// クリックされた
        /// </summary>
        public event EventHandler Clicked;

        public OverlayForm(Image image)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.Black;
            BackgroundImage = image;                       // null なら無地
            BackgroundImageLayout = ImageLayout.Stretch;
            Cursor = Cursors.Hand;
        }

        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ExStyle |= WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW;
                return cp;
            }
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            Clicked?.Invoke(this, EventArgs.Empty);
        }
    }
}
