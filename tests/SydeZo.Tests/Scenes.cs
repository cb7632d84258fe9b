using SkiaSharp;

namespace SydeZo.Tests;

/// <summary>
/// Camera folders for the Android stand-in: each scene a JPEG of the given size, or an unreadable
/// file where the size is 0.
/// </summary>
public static class Scenes
{
    public static string Folder(params (string Name, int Width, int Height)[] scenes)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        foreach (var (name, width, height) in scenes) {
            using var file = File.Create(Path.Combine(folder, name + ".jpg"));
            if (width == 0) {
                file.Write(new byte[] { 1, 2, 3 });
                continue;
            }
            using var bitmap = new SKBitmap(width, height);
            bitmap.Erase(SKColors.Red);
            bitmap.Encode(file, SKEncodedImageFormat.Jpeg, 90);
        }
        return folder;
    }

    public static (int Width, int Height) SizeOf(ReadOnlyMemory<byte> jpeg)
    {
        using var bitmap = SKBitmap.Decode(jpeg.ToArray());
        return (bitmap.Width, bitmap.Height);
    }
}
