/*
 * Holds one captured JPEG and returns it as is for High quality, or decoded, halved and re-encoded
 * for Low. The Width and Height given to the constructor set the Low target size; the decoded
 * bitmap's own size is not read.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Android.Graphics;

namespace SydeZo.Mobile.Camera
{
    /// <summary>
    /// A JPEG captured by an Android camera.
    /// </summary>
    class AndroidCameraFrame : ICameraFrame
    {
        /// <summary>
        /// A low quality frame is half the size and encoded again at this JPEG quality.
        /// </summary>
        private const int LowQualityJpeg = 60;

        private byte[] Jpeg { get; }
        private int Width { get; }
        private int Height { get; }
        private CaptureQuality Quality { get; }

        public AndroidCameraFrame(byte[] jpeg, int width, int height, CaptureQuality quality)
        {
            Jpeg = jpeg;
            Width = width;
            Height = height;
            Quality = quality;
        }

        public Task<ReadOnlyMemory<byte>> ExportJpegAsync()
        {
            if (Quality == CaptureQuality.High)
            {
                // High quality hands back the stored array wrapped in ReadOnlyMemory, with no
                // decode and no copy.
                return Task.FromResult<ReadOnlyMemory<byte>>(Jpeg);
            }

            // The decode, scale and encode run on a thread-pool thread, so the caller's thread is
            // not blocked.
            return Task.Run(() =>
            {
                Bitmap full = BitmapFactory.DecodeByteArray(Jpeg, 0, Jpeg.Length) ?? throw new CameraException("Failed to decode frame");
                // Math.Max keeps a one-pixel side from becoming zero. For example, 4000x3000
                // becomes 2000x1500, and a width of 1 stays 1.
                Bitmap small = Bitmap.CreateScaledBitmap(full, Math.Max(1, Width / 2), Math.Max(1, Height / 2), true);
                using MemoryStream stream = new();
                small.Compress(Bitmap.CompressFormat.Jpeg, LowQualityJpeg, stream);
                // Both bitmaps are recycled only after compression has written the bytes into the
                // stream.
                small.Recycle();
                full.Recycle();
                return (ReadOnlyMemory<byte>)stream.ToArray();
            });
        }
    }
}
