/*
 * Shows one launcher card with a fixed action, hotkey, icon and command, plus Label and
 * Description text looked up from a localisation key base. The text is resolved when the card is
 * built and again on each language change, until Dispose detaches the handler.
 */
using System;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using RefDrop.Services;

namespace RefDrop.ViewModels;

/// <summary>
/// Launcher card holding a localisation-key base plus pre-resolved
/// Label/Description strings that refresh on every language switch.
/// </summary>
public partial class LauncherCardViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Refresh appends .Label and .Desc, so a base of X reads X.Label and X.Desc.
    /// </summary>
    private readonly string _keyBase;

    public string Action { get; }
    public string Hotkey { get; }
    public string IconKey { get; }
    public Geometry? IconGeometry { get; }
    public System.Windows.Input.ICommand Trigger { get; }

    [ObservableProperty] private string _label = string.Empty;
    [ObservableProperty] private string _description = string.Empty;

    public LauncherCardViewModel(
        string            action,
        string            keyBase,
        string            hotkey,
        string            iconKey,
        Geometry?         iconGeometry,
        System.Windows.Input.ICommand trigger)
    {
        Action       = action;
        _keyBase     = keyBase;
        Hotkey       = hotkey;
        IconKey      = iconKey;
        IconGeometry = iconGeometry;
        Trigger      = trigger;

        // Resolve the text before subscribing so the card shows strings immediately.
        Refresh();
        LocalizationService.LanguageChanged += OnLanguageChanged;
    }

    private void OnLanguageChanged()
    {
        // Label and Description raise change notifications for bindings, so updates run on the UI
        // thread and are queued there if the event fires elsewhere.
        if (Dispatcher.UIThread.CheckAccess()) Refresh();
        else Dispatcher.UIThread.Post(Refresh);
    }

    private void Refresh()
    {
        Label       = LocalizationService.Get(_keyBase + ".Label");
        Description = LocalizationService.Get(_keyBase + ".Desc");
    }

    /// <summary>
    /// The event is static and keeps this card reachable until the handler is removed.
    /// </summary>
    public void Dispose() => LocalizationService.LanguageChanged -= OnLanguageChanged;
}
