/*
 * Keeps the latest JPEG preview frame as a platform image and draws it over the dirty rectangle.
 * OnFrame decodes the frame outside the lock, then swaps the image under a lock on the instance
 * and disposes the previous one. Because Draw takes the same lock, it never sees an image that is
 * being disposed.
 */
using CommunityToolkit.HighPerformance;
using Microsoft.Maui.Graphics.Platform;

namespace SydeZo.Mobile
{
    public class PreviewCanvasDrawable : IDrawable, IDisposable
    {
        private IImage? CurrentImage;

        public void Draw(ICanvas canvas, RectF dirtyRect)
        {
            lock(this)
            {
                if(CurrentImage != null)
                {
                    // The image is stretched to fill the rectangle, and its aspect ratio is not
                    // kept.
                    canvas.DrawImage(CurrentImage, dirtyRect.X, dirtyRect.Y, dirtyRect.Width, dirtyRect.Height);
                }
            }
        }

        public void OnFrame(ReadOnlyMemory<byte> frame)
        {
            using (var stream = frame.AsStream())
            {
                // Decoding happens before the lock is taken, so a draw is not blocked while a
                // frame is decoded.
                IImage newImage = PlatformImage.FromStream(stream, ImageFormat.Jpeg);

                lock (this)
                {
                    CurrentImage?.Dispose();
                    CurrentImage = newImage;
                }
            }
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);

            lock(this)
            {
                CurrentImage?.Dispose();
                CurrentImage = null;
            }
        }
    }
}
