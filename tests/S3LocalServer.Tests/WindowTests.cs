/*
 * Drives the token window end to end on Avalonia's headless platform. Each test writes a settings
 * file into a fresh temp folder, starts a WindowGateway on it and opens a TokensWindow with a quit
 * callback. It then acts only through named controls: pasting text, clicking buttons that are
 * shown and enabled, and polling until asynchronous work shows up. Results are checked on the
 * window's texts and visibility, on files the gateway writes in the folder, and by calling the
 * served S3 endpoint with the connection details the window offers for copying.
 */
using Amazon.Runtime;
using Amazon.S3;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BrinoLix;
using S3LocalServer.Infrastructure;
using S3LocalServer.Store.Rennono;

[assembly: AvaloniaTestApplication(typeof(S3LocalServer.Tests.WindowTests))]

namespace S3LocalServer.Tests;

/// <summary>
/// The window's jobs through its own controls, on Avalonia's headless platform: its gateway serves a folder of its
/// own, whose appsettings.json gives the stand-in's address as S3Gateway:Rennono:Url, and is made as the app makes it
/// off Windows (no Windows service, kept in the tray when closed).
/// </summary>
[Collection(nameof(Rennono))]
public sealed class WindowTests(Rennono rennono) : IAsyncLifetime
{
    /// <summary>
    /// The assembly-level AvaloniaTestApplication attribute names this class, so the headless xUnit
    /// runner calls this static method to build the app on the headless platform.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder and no settings,
    /// token or scanner file leaks between tests.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("s3gateway-window").FullName;
    /// <summary>
    /// Set in OpenAsync, which every test calls first, so DisposeAsync can rely on both fields.
    /// </summary>
    private WindowGateway _gateway = null!;
    private TokensWindow _window = null!;
    /// <summary>
    /// Set only by the quit callback handed to the window; the Stop gateway test polls it.
    /// </summary>
    private bool _quit;

    public ValueTask InitializeAsync() => ValueTask.CompletedTask;

    public async ValueTask DisposeAsync()
    {
        // With KeepInTray still on, Close would only hide the window, as the closing test shows,
        // so the window would outlive the test.
        _window.KeepInTray = false;
        _window.Close();
        await _gateway.DisposeAsync();
    }

    /// <summary>Opens the window as the app does, and with a token pasted and added when asked.</summary>
    private async Task OpenAsync(bool withToken)
    {
        // The $$ raw string takes interpolation holes in double braces, so the single braces stay
        // literal JSON.
        await File.WriteAllTextAsync(Path.Combine(_folder, "appsettings.json"), $$"""{ "S3Gateway": { "Rennono": { "Url": "{{rennono.Url}}" } } }""");
        _gateway = new WindowGateway(_folder);
        // The gateway is started before the window is built, so the window starts from a running
        // gateway.
        await _gateway.StartAsync();
        // The callback disposes the gateway before raising _quit, so a test that has seen _quit
        // can check that Serving is already false.
        _window = new TokensWindow(_gateway, async () =>
        {
            await _gateway.DisposeAsync();
            _quit = true;
        }) { KeepInTray = true };
        _window.Show();
        if (withToken)
            await AddAsync(await rennono.TicketAsync("alice"));
    }

    /// <summary>
    /// Looks up by control name; a missing name surfaces as a null reference on first use.
    /// </summary>
    private T Get<T>(string name) where T : Control => _window.FindControl<T>(name)!;

    /// <summary>
    /// The Message block is where the window reports the outcome of each action.
    /// </summary>
    private string? Said => Get<TextBlock>("Message").Text;

    /// <summary>A click, as a person can make it: on a control that is shown and enabled.</summary>
    private static void Click(Button button)
    {
        // RaiseEvent would fire on a hidden or disabled button too, so this assert keeps tests
        // from doing what a person cannot.
        Assert.True(button.IsEffectivelyVisible && button.IsEffectivelyEnabled);
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    private static async Task Until(Func<bool> done)
    {
        // Polls at most 200 times, 50 ms apart, about ten seconds, and the final assert fails if
        // the condition never held.
        for (var i = 0; i < 200 && !done(); i++)
            await Task.Delay(50);
        Assert.True(done());
    }

    /// <summary>Puts text in a box, as a paste does, and lets the box say it changed.</summary>
    private void Paste(string name, string text)
    {
        Get<TextBox>(name).Text = text;
        // Runs queued dispatcher work so that whatever reacts to the text change, such as Add
        // becoming enabled, has happened before the caller asserts.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Pastes the ticket in the field, clicks Add, and waits until the field is back.</summary>
    private async Task AddAsync(string ticket)
    {
        Paste("Field", ticket);
        Click(Get<Button>("Add"));
        // The Field being enabled is taken as the sign that the add has finished.
        await Until(() => Get<TextBox>("Field").IsEnabled);
    }

    /// <summary>The buttons and texts drawn inside a control, once laid out.</summary>
    private IEnumerable<T> Drawn<T>(string name) where T : Control
    {
        // Lays out first so that template-generated rows and buttons exist in the visual tree
        // before it is searched.
        _window.UpdateLayout();
        return Get<Control>(name).GetVisualDescendants().OfType<T>().Where(c => c.IsEffectivelyVisible);
    }

    private Button CopyButton(string label) =>
        Drawn<Button>("CopyList").Single(b => b.DataContext is SettingRow row && row.Label == label);

    /// <summary>An S3 client set up with the connection details the window gives to copy.</summary>
    private AmazonS3Client Client()
    {
        // Reads full values from the items rather than the drawn texts, since the drawn access key
        // is shortened.
        var details = Get<ItemsControl>("CopyList").Items.OfType<SettingRow>().ToDictionary(r => r.Label, r => r.Value);
        return new(new BasicAWSCredentials(details["Access key ID"], details["Secret access key"]),
            new AmazonS3Config { ServiceURL = details["Endpoint URL"], ForcePathStyle = true, AuthenticationRegion = details["Region"], MaxErrorRetry = 0 });
    }

    private async Task<string[]> BucketsAsync() => [.. (await Client().ListBucketsAsync()).Buckets.Select(b => b.BucketName)];

    [AvaloniaFact]
    public async Task With_no_token_it_opens_with_the_guide_and_Add_stays_off_while_the_field_is_blank()
    {
        await OpenAsync(withToken: false);
        Assert.Equal("No token on this computer yet.", Get<TextBlock>("State").Text);
        Assert.True(Get<Border>("Guide").IsVisible);
        Assert.StartsWith("1. In Rennono, go to Settings, then Account, then S3 gateway", Get<TextBlock>("TokenStep").Text);
        Assert.False(Get<ListBox>("List").IsVisible);

        var add = Get<Button>("Add");
        Assert.False(add.IsEnabled);
        // Whitespace alone counts as blank.
        Paste("Field", "   ");
        Assert.False(add.IsEnabled);
        Paste("Field", "dev-1:x");
        Assert.True(add.IsEnabled);
        Paste("Field", "");
        Assert.False(add.IsEnabled);
    }

    [AvaloniaFact]
    public async Task A_pasted_ticket_is_added_and_served_with_its_details_and_a_refused_one_is_said()
    {
        await OpenAsync(withToken: false);
        await AddAsync("xx-1:abc");
        // The refusal names the part of the ticket before the colon.
        Assert.Contains("this gateway does not know (xx-1)", Said);
        Assert.False(_gateway.Serving);

        await AddAsync(await rennono.TicketAsync("alice"));
        var token = _gateway.Tokens().Single();
        Assert.Equal($"{token.Name} added. Its connection details are above.", Said);
        Assert.Equal("Ready. Copy the connection details below into your S3 app.", Get<TextBlock>("State").Text);
        Assert.False(Get<Border>("Guide").IsVisible);
        Assert.True(_gateway.Serving);
        var port = _gateway.Port!.Value;
        // The port in use is also the one stored in the tokens file.
        Assert.Equal(port, GatewayTokens.Load(_folder, Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance)!.Port);

        var listed = Drawn<TextBlock>("List").Select(t => t.Text).ToArray();
        Assert.Contains(token.Name, listed);
        Assert.Contains("read & write", listed);
        var shown = Drawn<TextBlock>("Details").Select(t => t.Text).ToArray();
        Assert.Contains($"Connection details for {token.Name}", shown);
        // The key ID is drawn as its first six and last four characters, so ABCDEFGHIJ would show
        // as ABCDEF…GHIJ.
        Assert.Contains($"{token.AccessKeyId[..6]}…{token.AccessKeyId[^4..]}", shown);
        Assert.Contains($"http://127.0.0.1:{port}", shown);
        Assert.Contains($"{port}", shown);

        // Listing buckets through the gateway with the copied details shows that they work.
        Assert.Contains("alpha", await BucketsAsync());
    }

    [AvaloniaFact]
    public async Task Copy_puts_the_whole_value_on_the_clipboard()
    {
        await OpenAsync(withToken: true);
        var copy = CopyButton("Secret access key");
        Click(copy);
        // The button reads Copied once the clipboard write is done, so the clipboard is read only
        // after that.
        await Until(() => (string?)copy.Content == "Copied");
        Assert.Equal(_gateway.Tokens().Single().SecretAccessKey, await _window.Clipboard!.TryGetTextAsync());
    }

    [AvaloniaFact]
    public async Task Remove_asks_first_Cancel_keeps_the_token_and_Remove_takes_it_off_the_list_the_file_and_the_gateway()
    {
        await OpenAsync(withToken: true);
        var token = _gateway.Tokens().Single();
        // Made before removal, so it still holds the removed token's keys, which the gateway must
        // then refuse.
        var s3 = Client();
        Button Remove() => Drawn<Button>("List").Single(b => (string?)b.Content == "Remove");

        Click(Remove());
        Assert.True(Get<Border>("QuestionLayer").IsVisible);
        Assert.Equal($"Remove {token.Name} from this computer?", Get<TextBlock>("QuestionTitle").Text);
        Click(Get<Button>("No"));
        Assert.False(Get<Border>("QuestionLayer").IsVisible);
        Assert.Single(_gateway.Tokens());
        Assert.Contains("alpha", await BucketsAsync());

        Click(Remove());
        Click(Get<Button>("Yes"));
        await Until(() => Said?.StartsWith($"{token.Name} removed from this computer.") == true);
        Assert.False(Get<ListBox>("List").IsVisible);
        Assert.Equal("No token on this computer yet.", Get<TextBlock>("State").Text);
        var file = Path.Combine(_folder, GatewayTokens.FileName);
        // Either outcome is accepted: the file is gone, or it no longer holds the key ID.
        Assert.True(!File.Exists(file) || !File.ReadAllText(file).Contains(token.AccessKeyId));
        await Assert.ThrowsAnyAsync<Exception>(() => s3.ListBucketsAsync());
    }

    [AvaloniaFact]
    public async Task The_malware_scanner_address_is_saved_when_valid_refused_when_not_and_cleared_when_blank()
    {
        await OpenAsync(withToken: false);
        var scanner = Get<TextBox>("Scanner");
        var save = Get<Button>("SaveScanner");
        var file = Path.Combine(_folder, ScannerSetting.FileName);
        // The scanner box sits in the window's only Expander; opening it makes Save shown, so
        // Click's check passes.
        _window.GetVisualDescendants().OfType<Expander>().Single().IsExpanded = true;

        scanner.Text = "https://scan.example.com/";
        Click(save);
        Assert.Equal("Malware scanner saved.", Said);
        // The trailing slash is dropped both in the file and in the box.
        Assert.Equal("https://scan.example.com", File.ReadAllText(file));
        Assert.Equal("https://scan.example.com", scanner.Text);

        scanner.Text = "http://scan.example.com/path";
        Click(save);
        Assert.Equal("That is not a scanner address: it starts https:// and names a host, with nothing after it.", Said);
        // A refused address puts the saved value back in the box.
        Assert.Equal("https://scan.example.com", scanner.Text);

        scanner.Text = " ";
        Click(save);
        Assert.Equal("The standard malware scanner is used.", Said);
        // A blank address clears the setting by deleting its file.
        Assert.False(File.Exists(file));
    }

    [AvaloniaFact]
    public async Task Closing_hides_the_window_and_the_gateway_serves_on_and_Stop_gateway_asks_then_ends_the_app()
    {
        await OpenAsync(withToken: true);
        _window.Close();
        // Closing only hid the window; the next call shows the gateway still serving.
        Assert.False(_window.IsVisible);
        Assert.Contains("alpha", await BucketsAsync());

        _window.Show();
        Click(Get<Button>("Quit"));
        Assert.Equal("Stop the gateway?", Get<TextBlock>("QuestionTitle").Text);
        Click(Get<Button>("No"));
        Assert.False(_quit);
        // Answering No leaves the callback unrun and the gateway serving.
        Assert.True(_gateway.Serving);

        Click(Get<Button>("Quit"));
        Click(Get<Button>("Yes"));
        await Until(() => _quit);
        Assert.False(_gateway.Serving);
    }

    [AvaloniaFact]
    public async Task The_Windows_only_controls_stay_hidden_off_Windows()
    {
        await OpenAsync(withToken: true);
        Assert.False(Get<CheckBox>("StartWithWindows").IsVisible);
        Assert.False(Get<CheckBox>("RunAsService").IsVisible);
        Assert.False(Get<TextBlock>("ServiceNote").IsVisible);
    }
}
