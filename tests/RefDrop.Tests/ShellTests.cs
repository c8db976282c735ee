using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using RefDrop.Models;
using RefDrop.Services;
using RefDrop.Views;

namespace RefDrop.Tests;

public class ShellTests
{
    /// <summary>
    /// One client for the whole class.
    /// </summary>
    private static readonly HttpClient Http = new();

    private static MainWindow Dashboard() => RunningApp.Lifetime.Windows.OfType<MainWindow>().Single();

    [AvaloniaFact]
    public void Start_shows_the_dashboard_with_one_card_per_capture_action()
    {
        RunningApp.Start();
        var main = Dashboard();
        Assert.True(main.IsVisible);
        Assert.Equal(HotkeySettings.Defaults().Keys.Order(), main.Cards.Select(c => c.Action).Order());
        Assert.All(main.Cards, c => Assert.NotEqual(c.Label, "Main.Card." + c.Label));
    }

    [AvaloniaFact]
    public async Task A_card_click_reaches_TriggerAction_and_the_failed_capture_leaves_the_dashboard_up()
    {
        RunningApp.Start();
        var main = Dashboard();
        // Runs the card's command directly, as a click would.
        main.Cards.Single(c => c.Action == "capture.fullscreen").Trigger.Execute(null);
        // The capture hides the dashboard first; on Linux it fails and the windows come back.
        Assert.True(await RunningApp.Until(() => !main.IsVisible, 2000));
        // The dashboard must return within 3 s of the failure.
        Assert.True(await RunningApp.Until(() => main.IsVisible, 3000));
    }

    [AvaloniaFact]
    public void Closing_the_first_run_welcome_window_stores_WelcomeShown()
    {
        RunningApp.Start();
        var welcome = RunningApp.Lifetime.Windows.OfType<WelcomeWindow>().Single();
        welcome.Close();
        // A fresh service reads the flag, so closing the window saved it to disk.
        Assert.True(new SettingsService().Current.General.WelcomeShown);
    }

    [AvaloniaFact]
    public void Closing_the_dashboard_only_hides_it()
    {
        RunningApp.Start();
        var main = Dashboard();
        // The close becomes a hide: the window stays in the lifetime's list and can be shown
        // again.
        main.Close();
        Assert.False(main.IsVisible);
        Assert.Contains(main, RunningApp.Lifetime.Windows);
        RunningApp.Start().ShowDashboard();
        Assert.True(main.IsVisible);
        Assert.NotEmpty(main.Cards);
    }

    [AvaloniaFact]
    public async Task The_extension_server_answers_ping_handshake_and_ingest_through_the_shell()
    {
        RunningApp.Start();
        var baseUrl = $"http://127.0.0.1:{RunningApp.Port}/api/v1/";
        var ping = await Http.GetFromJsonAsync<JsonElement>(baseUrl + "ping");
        Assert.Equal("RefDrop", ping.GetProperty("name").GetString());
        Assert.Equal(RunningApp.Port, ping.GetProperty("port").GetInt32());
        // The version reported must be AppShell.AppVersion.
        Assert.Equal(AppShell.AppVersion, ping.GetProperty("version").GetString());

        var handshake = await Http.PostAsync(baseUrl + "handshake", null);
        var token = (await handshake.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();
        // The mode here is lowercase.
        var body = JsonContent.Create(new { data = Convert.ToBase64String(TestImages.Png(4, 3)), mode = "file" });

        // The same body without the token header is refused.
        var denied = await Http.PostAsync(baseUrl + "ingest", body);
        Assert.Equal(HttpStatusCode.Forbidden, denied.StatusCode);

        var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "ingest") { Content = body };
        request.Headers.Add("X-RefDrop-Token", token);
        var ok = await Http.SendAsync(request);
        var json = await ok.Content.ReadFromJsonAsync<JsonElement>();
        // ok is true even though no file was saved.
        Assert.True(json.GetProperty("ok").GetBoolean());
        // Linux takes AppShell's unsupported-OS branch: a warning toast and no saved file.
        Assert.Equal(JsonValueKind.Null, json.GetProperty("saved_path").ValueKind);
        Assert.Contains(RunningApp.Lifetime.Windows.OfType<ToastWindow>(),
            t => t.FindControl<TextBlock>("Title")!.Text == LocalizationService.Get("Toast.Capture.UnsupportedOs.Title"));
    }
}
