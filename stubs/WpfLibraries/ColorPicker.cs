// Stands in for ColorPickerControls (an image pixel colour picker for WPF). Own code, written from the app's caller
// (LoadImageViewModel and its window).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ColorPickerControls
{
    /// <summary>
    /// An image whose click (or drag with the left button down) picks the colour of the pixel under the mouse into
    /// <see cref="SelectedColor"/>.
    /// </summary>
    public class ImageColorPicker : Image
    {
        /// <summary>The picked colour.</summary>
        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register("SelectedColor", typeof(Color), typeof(ImageColorPicker),
            new FrameworkPropertyMetadata(Colors.Transparent, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        /// <summary>The picked colour.</summary>
        public Color SelectedColor { get => (Color)GetValue(SelectedColorProperty); set => SetValue(SelectedColorProperty, value); }

        /// <summary>Picks the colour under the mouse.</summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            Pick(e.GetPosition(this));
        }

        /// <summary>Picks the colour under the mouse while the left button is down.</summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (e.LeftButton == MouseButtonState.Pressed)
                Pick(e.GetPosition(this));
        }

        /// <summary>Hits on the whole area, so that files can be dropped on the picker before it shows an image.</summary>
        protected override HitTestResult HitTestCore(PointHitTestParameters hitTestParameters) =>
            new Rect(RenderSize).Contains(hitTestParameters.HitPoint) ? new PointHitTestResult(this, hitTestParameters.HitPoint) : null;

        private void Pick(Point p)
        {
            if (!(Source is BitmapSource bmp) || ActualWidth <= 0 || ActualHeight <= 0)
                return;
            int x = (int)(p.X / ActualWidth * bmp.PixelWidth), y = (int)(p.Y / ActualHeight * bmp.PixelHeight);
            if (x < 0 || y < 0 || x >= bmp.PixelWidth || y >= bmp.PixelHeight)
                return;
            byte[] px = new byte[4];
            new FormatConvertedBitmap(new CroppedBitmap(bmp, new Int32Rect(x, y, 1, 1)), PixelFormats.Bgra32, null, 0).CopyPixels(px, 4, 0);
            SelectedColor = Color.FromArgb(px[3], px[2], px[1], px[0]);
        }
    }
}
