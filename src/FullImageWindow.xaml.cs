/*
 * Viewer window for one bitmap with wheel zoom and drag-to-pan. Once loaded it sizes itself to the
 * image scaled to fit 90% of the primary screen, then centres the scroll position. The wheel
 * multiplies the ScaleTransform factors, while a left-button drag scrolls the ScrollViewer by the
 * mouse's movement since the press; the three private fields carry that drag state from the press
 * handler to the move and release handlers.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Controls;

namespace ProjectDatabase
{
    public partial class FullImageWindow : Window
    {
        private Point _origin;
        private Point _start;
        private bool _isDragging;

        public FullImageWindow(BitmapImage imageSource)
        {
            InitializeComponent();
            FullImage.Source = imageSource;
            ImageScale.ScaleX = 1;
            ImageScale.ScaleY = 1;

            // Sizing and centring wait for Loaded because the ScrollViewer's extent and viewport
            // sizes come from layout.
            Loaded += (s, e) =>
            {
                // 1. вычисляем оптимальный масштаб
                AdjustWindowSizeToImage(imageSource);
                // Layout is brought up to the new size first, so the viewport is the resized one.
                UpdateLayout();

                // 2. центрируем фото в ScrollViewer
                ScrollViewer.ScrollToHorizontalOffset((ScrollViewer.ExtentWidth - ScrollViewer.ViewportWidth) / 2);
                ScrollViewer.ScrollToVerticalOffset((ScrollViewer.ExtentHeight - ScrollViewer.ViewportHeight) / 2);
            };
        }

        private void AdjustWindowSizeToImage(BitmapImage image)
        {
            // максимум 90 % экрана
            double maxWidth = SystemParameters.PrimaryScreenWidth * 0.90;
            double maxHeight = SystemParameters.PrimaryScreenHeight * 0.90;

            // натуральная ширина/высота картинки
            double imageWidth = image.PixelWidth;
            double imageHeight = image.PixelHeight;

            // масштаб, чтобы картинка влезла
            double scale = Math.Min(maxWidth / imageWidth, maxHeight / imageHeight);

            // окно ровно под картинку (без белых полей)
            this.Width = imageWidth * scale;
            this.Height = imageHeight * scale;
        }
        private void FullImage_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // A positive Delta (wheel forward) grows both axes by 10%, any other value shrinks
            // them by 10%, so the aspect ratio is kept.
            double zoom = e.Delta > 0 ? 1.1 : 0.9;
            ImageScale.ScaleX *= zoom;
            ImageScale.ScaleY *= zoom;
        }

        private void FullImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Both the press point and the scroll offsets are stored, so every move is measured
            // from the press, not from the previous move.
            _start = e.GetPosition(ScrollViewer);
            _origin = new Point(ScrollViewer.HorizontalOffset, ScrollViewer.VerticalOffset);
            // Capturing the mouse keeps move and release events coming to the image when the
            // cursor leaves it mid-drag.
            FullImage.CaptureMouse();
            _isDragging = true;
        }

        private void FullImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            FullImage.ReleaseMouseCapture();
            _isDragging = false;
        }

        private void FullImage_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDragging) return;
            Vector delta = e.GetPosition(ScrollViewer) - _start;
            // Offsets move opposite to the mouse so the image follows the cursor: dragging 50 px
            // right lowers the horizontal offset by 50.
            ScrollViewer.ScrollToHorizontalOffset(_origin.X - delta.X);
            ScrollViewer.ScrollToVerticalOffset(_origin.Y - delta.Y);
        }
    }
}
