using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using S3LocalServer;
using S3LocalServer.Infrastructure;
using S3LocalServer.Store.Rennono;

namespace BrinoLix;

/// <summary>
/// The gateway's window: adds, lists and removes tokens, shows each token's connection details, and
/// switches starting with Windows and running as a Windows service on and off.
/// </summary>
public partial class TokensWindow : Window
{
   /// <summary>The region S3 apps are told to use.</summary>
   private const string Region = "ap-southeast-2";

   private readonly WindowGateway _gateway;
   private readonly Func<Task> _quit;
   private TaskCompletionSource<bool>? _asked;
   private bool _stopping;
   private (ServiceState State, int? Port, bool Serving, string? Problem) _drawn;
   private bool _showing;
   private bool _switchingTo;
   private bool _adding;

   public TokensWindow(WindowGateway gateway, Func<Task> quit)
   {
      InitializeComponent();
      Title = BuildInfo.Title;
      ProductText.Text = BuildInfo.Product;
      MarkText.Text = BuildInfo.Mark;
      // The mark takes no room when it is empty.
      MarkText.IsVisible = !string.IsNullOrEmpty(BuildInfo.Mark);
      TokenStep.Text = $"1. In Rennono, go to {string.Join(", then ", WindowGateway.TokenPage)}, and click New token.";
      Field.Watermark = "Paste a new token from Rennono here";
      // The band marks a test build, in the window and in any screenshot of it.
      TestBand.IsVisible = BuildInfo.IsTestBuild;
      // When the color does not parse, the header keeps the background set in the markup.
      if (Avalonia.Media.Color.TryParse(BuildInfo.ReleaseColor, out var color))
      {
         Header.Background = new Avalonia.Media.SolidColorBrush(color);
      }
      VersionText.Text = $"Version {BuildInfo.Version}";
      _gateway = gateway;
      _quit = quit;

      // Add is usable only with non-blank text; Busy and AddAsync apply the same rule.
      Field.TextChanged += (_, _) => Add.IsEnabled = !string.IsNullOrWhiteSpace(Field.Text);
      List.SelectionChanged += (_, _) => ShowDetails();
      SaveScanner.Click += (_, _) => SaveScannerSetting();
      Opened += (_, _) => FitScreen();
      // The height moves when the details card opens and closes, not through Position: that drags the drawn
      // position away from the requested one.
      SizeChanged += (_, _) => KeepOnScreen();
      Scanner.Text = ScannerSetting.Load(_gateway.TokensFolder);
      // With no saved address the box is empty, and the watermark shows the default scanner or a
      // sample address.
      Scanner.Watermark = _gateway.DefaultScanner ?? "https://scanner.example";
      Add.Click += async (_, _) => await AddAsync();
      Quit.Click += async (_, _) => await StopAsync();
      Yes.Click += (_, _) => Answer(true);
      No.Click += (_, _) => Answer(false);
      KeyDown += (_, e) =>
      {
         // Enter follows the highlighted button: on "Stop gateway" it is Cancel, so a stray Enter cannot stop anything;
         // Cancel and Escape are the same choice.
         if (e.Key != Key.Escape || !QuestionLayer.IsVisible)
         {
            return;
         }
         Answer(false);
         e.Handled = true;
      };
      StartWithWindows.IsCheckedChanged += (_, _) =>
      {
         if (StartWithWindows.IsChecked is bool on && on != Autostart.IsOn())
         {
            Autostart.Choose(on);
         }
      };
      RunAsService.IsCheckedChanged += async (_, _) =>
      {
         if (!_showing && RunAsService.IsChecked is bool onService && onService != _gateway.ServiceStatus.Ours)
         {
            await SwitchServiceAsync(onService);
         }
      };
      // When the Windows service, rather than this window, is which copy serves the account, the window follows it by
      // polling the handshake, so that closing it shows that the service is still answering, and bringing it up again
      // borrows the port instead of starting a second copy.
      if (_gateway.Service is not null)
      {
         var follow = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
         follow.Tick += async (_, _) => await FollowServiceAsync();
         follow.Start();
         // OnClosing cancels closes while the window lives in the tray, so a hidden window keeps
         // following the service and polling stops only on a real close.
         Closed += (_, _) => follow.Stop();
      }
      Refresh();
   }

   /// <summary>Asks the service, and says whether serving has changed hands, but only when the window is not in the middle of
   /// a change of its own and has not just drawn the same thing: nothing then redraws the list, whose scrollbar must stop
   /// where it was, while the buttons it would have disabled let the gateway be stopped in the middle of a switch.</summary>
   public async Task FollowServiceAsync()
   {
      if (_gateway.Switching || _adding)
      {
         return;
      }
      await _gateway.FollowServiceAsync();
      if (Drawn() != _drawn)
      {
         Refresh();
      }
   }

   /// <summary>What the window draws its controls from, apart from the token list.</summary>
   private (ServiceState State, int? Port, bool Serving, string? Problem) Drawn() =>
      (_gateway.ServiceStatus.State, _gateway.Port, _gateway.Serving, _gateway.Problem);

   /// <summary>Greys out what cannot be changed while the gateway restarts, so that the port the copies share cannot be
   /// stopped instead.</summary>
   private void Busy(bool busy)
   {
      Field.IsEnabled = !busy;
      Add.IsEnabled = !busy && !string.IsNullOrWhiteSpace(Field.Text);
      List.IsEnabled = !busy;
      Quit.IsEnabled = !busy;
      RunAsService.IsEnabled = !busy;
   }

   private async Task SwitchServiceAsync(bool on)
   {
      var ok = on
         ? await AskAsync("Run the gateway as a Windows service?",
            "It then serves your S3 apps after a restart and while nobody is signed in. Windows asks for administrator rights, then for your Windows password: the service signs in as you, so that it can open your tokens. If you change your Windows password, clear this box and tick it again.",
            "Run as a service")
         : await AskAsync("Stop running the gateway as a Windows service?", "This window then serves your S3 apps while it runs, as before. Windows asks for administrator rights.", "Stop the service");
      if (!ok)
      {
         // The user already toggled the box; redrawing puts it back to the state actually in
         // force.
         Refresh();
         return;
      }

      // Remembered so that a Refresh during the switch shows the box at the state being switched
      // to rather than flipping it back to the old one.
      _switchingTo = on;
      Busy(true);
      Say(on ? "Setting up the Windows service. Answer Windows' questions to go on." : "Removing the Windows service.");
      string? refusal;
      try
      {
         refusal = await _gateway.UseServiceAsync(on);
      }
      finally
      {
         // In finally, so the controls come back even when UseServiceAsync throws.
         Busy(false);
      }
      Say(refusal ?? (on ? "The Windows service now serves your tokens, also after a restart and while nobody is signed in. Your S3 apps keep their settings." : "The Windows service is removed. This window serves your tokens while it runs."));
      Refresh();
   }

   /// <summary>Keeps every control reachable on a screen that is shorter than the whole window.</summary>
   private void FitScreen()
   {
      if (Screens.ScreenFromVisual(this) is { } screen)
      {
         // WorkingArea is in pixels: 1080 pixels at 1.5 scaling gives 720 - 40 = 680 units, and
         // never less than 300.
         MaxHeight = Math.Max(300, screen.WorkingArea.Height / screen.Scaling - 40);
      }
   }

   /// <summary>Moves the window up when it grew past the screen's bottom, once laid out.</summary>
   private void KeepOnScreen()
   {
      if (Screens.ScreenFromVisual(this) is not { } screen || FrameSize is not { } frame)
      {
         return;
      }
      var area = screen.WorkingArea;
      // FrameSize is in device-independent units while Position and WorkingArea are in pixels: a
      // 700-unit frame at 1.25 scaling is 875 pixels.
      var height = (int)Math.Ceiling(frame.Height * screen.Scaling);
      if (Position.Y + height > area.Bottom)
      {
         // Math.Max keeps the title bar at or below the top of the working area when the window is
         // taller than it.
         Position = new Avalonia.PixelPoint(Position.X, Math.Max(area.Y, area.Bottom - height));
      }
   }

   private void SaveScannerSetting()
   {
      Say(ScannerSetting.Save(_gateway.TokensFolder, Scanner.Text)
         ? string.IsNullOrWhiteSpace(Scanner.Text) ? "The standard malware scanner is used." : "Malware scanner saved."
         : "That is not a scanner address: it starts https:// and names a host, with nothing after it.");
      // Reloaded either way, so the box shows what is stored: after a refused address, the typed
      // text is replaced by the saved value.
      Scanner.Text = ScannerSetting.Load(_gateway.TokensFolder);
   }

   /// <summary>Set by the tray, which remembers the resident and hides this window instead of closing it.</summary>
   public bool KeepInTray { get; set; }

   protected override void OnClosing(WindowClosingEventArgs e)
   {
      if (KeepInTray && !_stopping)
      {
         // Hidden instead of closed. Any open question is settled as Cancel, so nothing awaiting
         // it hangs and the overlay is not still up when the window is shown again.
         e.Cancel = true;
         Hide();
         Answer(false);
      }
      base.OnClosing(e);
   }

   /// <summary>Refills the window from the store, keeping the selection.</summary>
   public void Refresh(string? select = null)
   {
      var tokens = _gateway.Tokens();
      // Read before ItemsSource is replaced, because replacing the items drops the selection.
      var selected = select ?? (List.SelectedItem as TokenRow)?.Name;
      // For a token with upload but no delete, limited to one folder and past its expiry, this
      // reads "read & write, no delete, one folder, expired"; OfType drops the null parts.
      var rows = tokens.Select(t => new TokenRow(t.Name,
            string.Join(", ", new[]
            {
               t.AllowUpload ? t.AllowDelete ? "read & write" : "read & write, no delete" : "read-only",
               t.OneFolder ? "one folder" : t.OneHub ? "one hub" : null,
               t.ExpiresUtc < DateTime.UtcNow ? "expired" : null,
            }.OfType<string>()),
            t))
         .ToArray();
      List.ItemsSource = rows;
      List.IsVisible = rows.Length > 0;
      // Rows are matched by name because they are new objects. The first row is the fallback, and
      // with no rows nothing is selected.
      List.SelectedItem = rows.FirstOrDefault(r => r.Name == selected) ?? rows.FirstOrDefault();

      // The gateway's state leads, not the token's: a missing or corrupt token file is the gateway failing to start, and leading
      // with "No token on this computer yet" over it buried the real problem behind the answer to a different one.
      var service = _gateway.ServiceStatus;
      State.Text = _gateway.Problem
         ?? (tokens.Count == 0 ? "No token on this computer yet."
            : service.Ours ? "Served by the Windows service, also after a restart and while nobody is signed in. Copy the connection details below into your S3 app."
            : "Ready. Copy the connection details below into your S3 app.");
      Guide.IsVisible = tokens.Count == 0;
      ShowDetails();

      // While set, the RunAsService handler ignores the IsChecked writes below; without it,
      // drawing the box's current state would start a service switch. StartWithWindows needs no
      // such flag, because its handler compares with Autostart.IsOn() first.
      _showing = true;
      try
      {
         StartWithWindows.IsVisible = Autostart.Available;
         StartWithWindows.IsChecked = Autostart.IsOn();
         // The switch only shows when there are tokens to serve, orders the mechanism only when it is available and the file
         // is in a place the service may open, and reads as ticked while either copy serves: the window follows the
         // service as well as starting it, because closing the window then leaves the service answering.
         RunAsService.IsVisible = (_gateway.Service?.Available ?? false) && (tokens.Count > 0 || service.State != ServiceState.None);
         RunAsService.IsChecked = _gateway.Switching ? _switchingTo : service.Ours;
         // An administrator's service has nobody to be read by, so this window says so instead of offering a mechanism that
         // cannot reach the account's files.
         var asAdministrator = !service.Ours && _gateway.Service?.AccountIsAdministrator == true;
         // Ordering it from inside Program Files fails where only an administrator may write, and runs a copy nobody deploys
         // where anybody may, so the window says which it is and does not order it.
         var outsideProgramFiles = _gateway.Service?.RunsWhereTheServiceCan == false;
         // Checked only inside Program Files, since outside it the other note applies. With no
         // service mechanism, both of these stay false.
         var writableFolder = !outsideProgramFiles && _gateway.Service?.FolderIsWritable == true;
         RunAsService.IsEnabled = !_gateway.Switching && !_adding && service.State != ServiceState.Other
                                  && !asAdministrator && !outsideProgramFiles && !writableFolder;
         var descriptor = WindowGateway.Product.Descriptor;
         ServiceNote.Text = service.State == ServiceState.Other
            ? "The Windows service on this computer serves the tokens of " + service.Account + ". It can serve one Windows account's tokens; this window serves yours while it runs."
            : asAdministrator
               ? "The service signs in as a standard Windows account, and you are signed in as an administrator. Make a standard account for the gateway, add its token there, and tick this box from that account."
               : outsideProgramFiles
                  ? (service.Ours ? $"The Windows service runs the gateway in C:\\Program Files\\{descriptor.ServiceDisplayName}. Start {descriptor.ServiceName}.exe from there to change it." : $"To run as a Windows service, the gateway has to be in C:\\Program Files\\{descriptor.ServiceDisplayName}, where only administrators can change it. Copy this gateway's folder there (Windows asks for administrator rights; copy or extract it, don't move it, and for a newer gateway delete the old folder first), start {descriptor.ServiceName}.exe from there, and tick this box.")
                  : writableFolder
                     ? "This copy of the gateway in Program Files can be changed by your own account: it was moved there rather than copied, and kept the permissions it had. Ask an administrator to delete the folder and copy or extract the gateway there again, then tick this box."
                     : null;
         ServiceNote.IsVisible = RunAsService.IsVisible && ServiceNote.Text is not null;
      }
      finally
      {
         _showing = false;
      }

      // "Stop gateway" only stops the window; the service goes on without it, so the window then closes instead.
      Quit.Content = service.Ours ? "Close" : "Stop gateway";
      // Taken last, from the state just drawn, so FollowServiceAsync redraws only when one of
      // these four values changes; the tuples compare element by element.
      _drawn = Drawn();
   }

   public async Task RemoveAsync(TokenRow row)
   {
      try
      {
         await _gateway.RemoveAsync(row.Token);
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
      {
         Message.Text = $"Could not confirm that {row.Name} was removed from this computer. Check access to the local token file and try again.";
         Message.IsVisible = true;
         return;
      }
      Message.Text = $"{row.Name} removed from this computer. It still works in Rennono until you revoke it there, under {string.Join(", ", WindowGateway.TokenPage)}.";
      Message.IsVisible = true;
      Refresh();
   }

   /// <summary>Asks before removing, and says what it does not do.</summary>
   public async Task AskToRemoveAsync(TokenRow row)
   {
      if (await AskAsync($"Remove {row.Name} from this computer?", $"This only takes the token off this computer. It does not revoke it: the token keeps working in Rennono until you revoke it there, under {string.Join(", ", WindowGateway.TokenPage)}.", "Remove"))
      {
         await RemoveAsync(row);
      }
   }

   /// <summary>Each row's remove button: the row it sits in is the context, so that tokens of any number can be listed.</summary>
   private async void RemoveClicked(object? sender, RoutedEventArgs e)
   {
      if (sender is Control { DataContext: TokenRow row })
      {
         await AskToRemoveAsync(row);
      }
   }

   private void ShowDetails()
   {
      // Hidden when nothing is selected or the gateway has no port, since every copied endpoint
      // needs it.
      if (List.SelectedItem is not TokenRow row || _gateway.Port is not { } port)
      {
         Details.IsVisible = false;
         return;
      }
      DetailsTitle.Text = $"Connection details for {row.Name}";
      CopyList.ItemsSource = new[]
      {
         new SettingRow("Access key ID", Shortened(row.Token.AccessKeyId), row.Token.AccessKeyId),
         new SettingRow("Secret access key", "••••••••", row.Token.SecretAccessKey),
         new SettingRow("Endpoint (API endpoint)", $"127.0.0.1:{port}", $"127.0.0.1:{port}"),
         new SettingRow("Endpoint URL", $"http://127.0.0.1:{port}", $"http://127.0.0.1:{port}"),
         new SettingRow("Server", "127.0.0.1", "127.0.0.1"),
         new SettingRow("Port", $"{port}", $"{port}"),
         new SettingRow("Region", Region, Region),
      };
      ChoiceList.ItemsSource = new[]
      {
         new SettingRow("Account type", "S3 compatible, not Amazon S3 (in S3 Browser: Amazon S3 Compatible Storage)"),
         new SettingRow("Secure transfer (SSL/TLS)", "Off"),
         new SettingRow("Addressing (URL style)", "Path style"),
         new SettingRow("Signature version", "4"),
      };
      Details.IsVisible = true;
   }

   /// <summary>
   /// A key of 12 characters or fewer is shown whole; "ABCDEFGHIJKLMNOPQRST" shows as
   /// "ABCDEF…QRST". The copied value is always the full key.
   /// </summary>
   private static string Shortened(string key) => key.Length <= 12 ? key : $"{key[..6]}…{key[^4..]}";

   private async void CopySetting(object? sender, RoutedEventArgs e)
   {
      // Rows whose Value is null have nothing to copy and are ignored.
      if (sender is not Button { DataContext: SettingRow { Value: { } value } } button)
      {
         return;
      }
      await CopyAsync(value);
      button.Content = "Copied";
      // The label goes back to "Copy" after two seconds.
      DispatcherTimer.RunOnce(() => button.Content = "Copy", TimeSpan.FromSeconds(2));
   }

   private async Task StopAsync()
   {
      // When the Windows service keeps serving, "Close" only empties the system tray: stopping the window there is the
      // service switching itself off on prompted administrator rights, which nobody asked for.
      var question = _gateway.ServiceStatus.Ours
         ? await AskAsync("Close the gateway window?", "The Windows service keeps serving your S3 apps. Run the gateway again to open this window.", "Close")
         : await AskAsync("Stop the gateway?", "Your S3 apps lose access until you start it again.", "Stop gateway");
      if (!question)
      {
         return;
      }
      // Set before quitting so that OnClosing lets this close through instead of hiding to the
      // tray.
      _stopping = true;
      await _quit();
   }

   private async Task CopyAsync(string text)
   {
      var clipboard = Clipboard!;
      var data = new DataTransfer();
      var item = new DataTransferItem();
      item.Set(DataFormat.Text, text);
      // Keeps the copied value out of the clipboard history and the cloud clipboard.
      foreach (var name in (ReadOnlySpan<string>)["CanIncludeInClipboardHistory", "CanUploadToCloudClipboard"])
      {
         item.Set(DataFormat.CreateBytesPlatformFormat(name), new byte[4]);
      }
      data.Add(item);
      await clipboard.SetDataAsync(data);
      // A minute later the value leaves the clipboard, unless something else was copied since.
      DispatcherTimer.RunOnce(async () =>
      {
         if (await clipboard.TryGetTextAsync() == text)
         {
            await clipboard.ClearAsync();
         }
      }, TimeSpan.FromMinutes(1));
   }

   private Task<bool> AskAsync(string title, string detail, string yes)
   {
      QuestionTitle.Text = title;
      QuestionText.Text = detail;
      Yes.Content = yes;
      QuestionLayer.IsVisible = true;
      // Focus on Cancel makes Enter choose Cancel.
      No.Focus();
      _asked = new TaskCompletionSource<bool>();
      return _asked.Task;
   }

   private void Answer(bool yes)
   {
      QuestionLayer.IsVisible = false;
      // With no open question this only hides the overlay, so Escape, closing to the tray and
      // Cancel may all call it.
      _asked?.TrySetResult(yes);
      _asked = null;
   }

   private void Say(string what)
   {
      Message.Text = what;
      Message.IsVisible = true;
   }

   private async Task AddAsync()
   {
      // Button state alone cannot close the window between the Enter event and this invocation: Cancel owns the overlay's
      // keyboard focus, so re-check the truth actually being changed.
      if (_gateway.Switching)
      {
         return;
      }
      // Disabled before the first await so that a second click or Enter cannot add twice. _adding
      // also keeps FollowServiceAsync from redrawing and Refresh from re-enabling the service box
      // meanwhile.
      Add.IsEnabled = false;
      Field.IsEnabled = false;
      RunAsService.IsEnabled = false;
      _adding = true;
      string? added = null;
      try
      {
         var result = await _gateway.AddAsync(Field.Text ?? string.Empty);
         Message.Text = result.Token is null
            ? result.Refusal
            : $"{result.Token.Name} added.{(result.Note is null ? string.Empty : " " + result.Note)} Its connection details are above.";
         Message.IsVisible = true;
         if (result.Token is not null)
         {
            added = result.Token.Name;
            Field.Text = string.Empty;
            Autostart.OnByDefault();
         }
      }
      finally
      {
         _adding = false;
         Field.IsEnabled = true;
         // A refused token stays in the field, so Add is enabled again when text remains.
         Add.IsEnabled = !string.IsNullOrWhiteSpace(Field.Text);
      }
      // After finally, so that _adding is already false when Refresh works out whether the service
      // box may be used; a refused token leaves the selection unchanged.
      Refresh(added);
   }
}
