/*
 * Shows a string in a text box under a localized character-count header, and copies it to the
 * clipboard on request. The constructor looks up both controls before calling SetText, re-runs
 * SetText on every language change, and unsubscribes once the window closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using RefDrop.Services;

namespace RefDrop.Views;

/// <summary>OcrResultWindow — 显示 OCR 文字 + 复制按钮</summary>
public partial class OcrResultWindow : Window
{
    private TextBox _resultText = null!;
    private TextBlock _header = null!;

    public OcrResultWindow() : this(string.Empty) { }

    public OcrResultWindow(string text)
    {
        InitializeComponent();
        // Both lookups are forced non-null, so a missing named control makes SetText throw.
        _resultText = this.FindControl<TextBox>("ResultText")!;
        _header = this.FindControl<TextBlock>("HeaderText")!;
        SetText(text ?? string.Empty);

        // 语言切换时重新生成字符数标题
        System.Action onLang = () => SetText(_resultText.Text ?? string.Empty);
        LocalizationService.LanguageChanged += onLang;
        // Unsubscribing stops the service from calling into a closed window.
        Closed += (_, _) => LocalizationService.LanguageChanged -= onLang;
    }

    public void SetText(string text)
    {
        _resultText.Text = text;
        // The count is characters in the text, so "hello" fills the format's placeholder with 5.
        _header.Text = string.Format(LocalizationService.Get("Ocr.Header.CharCount"), text.Length);
    }

    private async void OnCopyClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            var clip = Clipboard;
            // With no clipboard available, the click does nothing and shows no toast.
            if (clip is not null)
            {
                await clip.SetTextAsync(_resultText.Text ?? string.Empty);
                Toaster.Success(LocalizationService.Get("Toast.Capture.Copied.Title"),
                    string.Format(LocalizationService.Get("Toast.OCR.CopiedChars"), _resultText.Text?.Length ?? 0));
            }
        }
        catch (System.Exception ex)
        {
            // Catching here keeps clipboard failures from escaping the async void handler.
            Toaster.Error(LocalizationService.Get("Toast.OCR.CopyFailed.Title"), ex.Message);
        }
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
}
