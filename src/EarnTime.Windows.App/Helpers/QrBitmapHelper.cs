/*
 * Renders text as a QR code with medium error correction into PNG bytes, then loads those bytes
 * into a frozen BitmapImage that WPF controls can display.
 */
using System.IO;
using System.Windows.Media.Imaging;
using QRCoder;

namespace EarnTime.Windows.App.Helpers;

public static class QrBitmapHelper
{
    public static BitmapImage GenerateQrBitmap(string content, int pixelsPerModule = 8)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(content, QRCodeGenerator.ECCLevel.M);
        var pngQr = new PngByteQRCode(data);
        byte[] bytes = pngQr.GetGraphic(pixelsPerModule);
        var bitmap = new BitmapImage();
        using var ms = new MemoryStream(bytes);
        bitmap.BeginInit();
        // OnLoad reads the whole stream during EndInit, so disposing the MemoryStream when the
        // method ends leaves the image intact.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = ms;
        bitmap.EndInit();
        // Freezing makes the bitmap read-only and usable from other threads.
        bitmap.Freeze();
        return bitmap;
    }
}
