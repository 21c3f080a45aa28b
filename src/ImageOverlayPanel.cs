using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace windows_webview
{
    /// <summary>
    /// 画像を ImageOpacity（0～1）の不透明度で領域いっぱいに描くパネル
    /// </summary>
    public class ImageOverlayPanel : Panel
    {
        private readonly Image _image;

        public float ImageOpacity { get; set; } = 1.0f;

        public ImageOverlayPanel(Image image)
        {
            _image = image;
            DoubleBuffered = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_image == null) return;
            var matrix = new ColorMatrix { Matrix33 = ImageOpacity };
            using (var attributes = new ImageAttributes())
            {
                attributes.SetColorMatrix(matrix);
                e.Graphics.DrawImage(_image, ClientRectangle, 0, 0, _image.Width, _image.Height, GraphicsUnit.Pixel, attributes);
            }
        }
    }
}
