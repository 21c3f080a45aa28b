// Stand-in for LibVLCSharp.WinForms.VideoView (the package is not served here): a WinForms control that
// hands its own X window to the LibVLC media player, so the real LibVLC draws the video inside it.
using System;
using System.Windows.Forms;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WinForms
{
    public class VideoView : Control
    {
        private MediaPlayer _mediaPlayer;

        public MediaPlayer MediaPlayer
        {
            get { return _mediaPlayer; }
            set
            {
                if (_mediaPlayer == value) return;
                if (_mediaPlayer != null) _mediaPlayer.XWindow = 0;
                _mediaPlayer = value;
                Attach();
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Attach();
        }

        private void Attach()
        {
            if (_mediaPlayer != null && IsHandleCreated) _mediaPlayer.XWindow = (uint)Handle;
        }
    }
}
