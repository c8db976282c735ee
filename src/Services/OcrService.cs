using System.Runtime.Versioning;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace RefDrop.Services;

/// <summary>Text recognition through the OCR engine built into Windows 10 and later.</summary>
[SupportedOSPlatform("windows6.1")]
public static class OcrService
{
    /// <summary>
    /// Recognised lines of <paramref name="png"/> joined by newlines. Uses the engine for
    /// <paramref name="language"/> (a BCP-47 tag) when its language pack is installed, otherwise
    /// the user's profile languages.
    /// </summary>
    public static string Recognize(byte[] png, string language)
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 10240))
            throw new PlatformNotSupportedException("OCR needs Windows 10 or later.");

        using var stream = new MemoryStream(png);
        var decoder = BitmapDecoder.CreateAsync(stream.AsRandomAccessStream()).AsTask().GetAwaiter().GetResult();
        using var bitmap = decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied)
            .AsTask().GetAwaiter().GetResult();

        var engine = (Language.IsWellFormed(language) ? OcrEngine.TryCreateFromLanguage(new Language(language)) : null)
                     ?? OcrEngine.TryCreateFromUserProfileLanguages()
                     ?? throw new InvalidOperationException($"No OCR language pack is installed for {language}.");
        var result = engine.RecognizeAsync(bitmap).AsTask().GetAwaiter().GetResult();
        return string.Join(Environment.NewLine, result.Lines.Select(l => l.Text));
    }
}
