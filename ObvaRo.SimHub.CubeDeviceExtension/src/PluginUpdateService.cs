/*
 * Finds a newer plugin release in a JSON release feed, downloads and unpacks it into the temp
 * folder, and offers to run its install.ps1. CheckAsync runs one check at a time. It reads the
 * feed (cached for five minutes), lets PluginUpdateLogic pick a release, stages the zip and then
 * sets UpdateReady. After the first staging, a modal prompt opens on its own STA thread. Choosing
 * Update there, or invoking ApplyCommand, calls Apply, which starts the script through PowerShell.
 * The singleton Instance carries the staging folder, staged version and status text between these
 * steps.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ObvaRo.SimHub.CubeDeviceExtension.Helpers;
using Newtonsoft.Json.Linq;
using PropertyChanged;

namespace ObvaRo.SimHub.CubeDeviceExtension;

/// <summary>
/// Setters raise PropertyChanged, so the UI can bind to StatusText, UpdateReady and
/// AvailableVersion.
/// </summary>
[AddINotifyPropertyChangedInterface]
public sealed class PluginUpdateService
{
  /// <summary>
  /// The constructor is private, so all callers share this one instance and its staged state.
  /// </summary>
  public static readonly PluginUpdateService Instance = new();

  // OBVARO_RELEASES_URL points this and FirmwareCatalog at another feed.
  internal static readonly string ReleasesUrl =
    Environment.GetEnvironmentVariable("OBVARO_RELEASES_URL") ??
    "https://api.github.com/repos/obvaro/cube_firmware/releases";

  /// <summary>
  /// A single client serves both feed requests and zip downloads.
  /// </summary>
  internal static readonly HttpClient Http = CreateClient();
  private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(5);

  /// <summary>
  /// The feed cache is static and lives for the whole process. Its timestamp only moves on a
  /// successful fetch.
  /// </summary>
  private static DateTime _cachedAtUtc = DateTime.MinValue;
  private static List<PluginReleaseInfo>? _cache;

  /// <summary>
  /// Allows one CheckAsync at a time, because two checks could otherwise download and extract into
  /// the same staging folder at once.
  /// </summary>
  private readonly SemaphoreSlim _gate = new(1, 1);
  /// <summary>
  /// A change to UpdateReady also notifies bindings on ApplyCommand.
  /// </summary>
  [AlsoNotifyFor(nameof(ApplyCommand))]
  public bool UpdateReady { get; private set; }
  private string _stagingDir = "";
  /// <summary>
  /// The display version already staged, which lets a repeat check skip downloading it again.
  /// </summary>
  private string _stagedVersion = "";

  public string AvailableVersion { get; private set; } = "";

  /// <summary>
  /// Without a known version the label leaves the number out.
  /// </summary>
  [EditorBrowsable(EditorBrowsableState.Never)]
  public string ApplyButtonContent =>
    AvailableVersion.Length > 0
      ? "Restart SimHub & apply v" + AvailableVersion
      : "Restart SimHub & apply";

  private System.Windows.Input.ICommand? _apply;
  /// <summary>
  /// The command is created on first access and reused afterward.
  /// </summary>
  public System.Windows.Input.ICommand ApplyCommand =>
    _apply ??= new DelegateCommand(Apply);

  public string StatusText { get; private set; } = "";

  private PluginUpdateService() { }

  private static HttpClient CreateClient()
  {
    try
    {
      // Adds TLS 1.2 to the process-wide protocol set. If the platform refuses, the client falls
      // back to its defaults.
      System.Net.ServicePointManager.SecurityProtocol |= System
        .Net
        .SecurityProtocolType
        .Tls12;
    }
    catch
    {
      // best effort
    }
    var c = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    // Every request carries a User-Agent and the GitHub JSON media type.
    c.DefaultRequestHeaders.UserAgent.ParseAdd("cube_simhub-plugin-updater");
    c.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");
    return c;
  }

  /// <summary>
  /// Running plugin version, read from this plugin's assembly.
  /// </summary>
  internal static Version RunningVersion()
  {
    // Drops the revision part; a missing assembly version counts as 0.0.0.
    var v = typeof(PluginUpdateService).Assembly.GetName().Version;
    return PluginUpdateLogic.Normalize(v ?? new Version(0, 0, 0));
  }

  // ---------------- check (runs off the UI thread) ----------------

  public async Task CheckAsync()
  {
    // With ConfigureAwait(false), the rest runs on pool threads, so properties change off the UI
    // thread.
    await _gate.WaitAsync().ConfigureAwait(false);
    try
    {
      var releases = await GetReleasesAsync().ConfigureAwait(false);
      // Null only when the feed failed and nothing was ever cached.
      if (releases == null)
        return;
      var running = RunningVersion();
      var pick = PluginUpdateLogic.SelectUpdate(releases, running);
      Log(
        $"check: running=v{running} pick={(pick == null ? "none" : "v" + pick.Display)}"
      );
      if (pick == null)
        return;
      // A release already staged under the same display string is not downloaded again.
      if (
        UpdateReady
        && string.Equals(
          _stagedVersion,
          pick.Display,
          StringComparison.OrdinalIgnoreCase
        )
      )
        return;
      StatusText = "Downloading plugin update v" + pick.Display + "…";
      // A failed download or a missing install.ps1 throws into the catch below. In that case
      // UpdateReady and the previous staging folder stay as they were.
      _stagingDir = await DownloadAndStageAsync(pick).ConfigureAwait(false);
      AvailableVersion = pick.Display;
      _stagedVersion = pick.Display;
      StatusText = "Plugin update v" + pick.Display + " is ready to install.";
      // Set only after the folder and version are recorded, so Apply never sees it true without a
      // staging path.
      UpdateReady = true;
      Log("check: staged v" + pick.Display + " at " + _stagingDir);
      TryStartupPrompt();
    }
    catch (Exception ex)
    {
      Trace.WriteLine("[PluginUpdate] check failed: " + ex.Message);
      StatusText = "Plugin update failed: " + ex.Message;
    }
    finally
    {
      // Released in finally, so a failed check doesn't block later ones.
      _gate.Release();
    }
  }

  private static async Task<List<PluginReleaseInfo>?> GetReleasesAsync()
  {
    // Inside the five-minute window no request is made.
    if (_cache != null && DateTime.UtcNow - _cachedAtUtc < CacheTtl)
      return _cache;
    try
    {
      var body = await Http.GetStringAsync(ReleasesUrl).ConfigureAwait(false);
      var arr = JArray.Parse(body);
      var list = new List<PluginReleaseInfo>();
      foreach (var item in arr)
      {
        var tag = (string?)item["tag_name"] ?? "";
        // Entries whose tag doesn't parse are left out entirely.
        if (!PluginUpdateLogic.TryParseTag(tag, out var ver))
          continue;
        string zipName = "",
          zipUrl = "";
        // The first .zip asset with a URL wins. A release without one is still listed with an
        // empty ZipUrl, and SelectUpdate skips it.
        if (item["assets"] is JArray assets)
        {
          foreach (var a in assets)
          {
            var n = (string?)a["name"] ?? "";
            var u = (string?)a["browser_download_url"] ?? "";
            if (n.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && u.Length > 0)
            {
              zipName = n;
              zipUrl = u;
              break;
            }
          }
        }
        list.Add(
          new PluginReleaseInfo
          {
            Version = ver,
            Tag = tag,
            IsPrerelease = (bool?)item["prerelease"] == true,
            ZipName = zipName,
            ZipUrl = zipUrl
          }
        );
      }
      _cache = list;
      _cachedAtUtc = DateTime.UtcNow;
      return list;
    }
    catch (Exception ex)
    {
      Trace.WriteLine("[PluginUpdate] feed unavailable: " + ex.Message);
      // Falls back to the stale cache. Because the timestamp isn't touched, the next call tries
      // the network again.
      return _cache;
    }
  }

  private static async Task<string> DownloadAndStageAsync(PluginReleaseInfo release)
  {
    // A random GUID keeps each download's zip name unique. The staging folder, however, is fixed
    // per version.
    var zipPath = Path.Combine(
      Path.GetTempPath(),
      $"cube_plugin_{release.Display}_{Guid.NewGuid():N}.zip"
    );
    var stageDir = Path.Combine(Path.GetTempPath(), "cube_plugin_update_" + release.Display);
    // ResponseHeadersRead streams the body straight to disk instead of buffering it in memory.
    using (var resp = await Http.GetAsync(release.ZipUrl, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
    {
      resp.EnsureSuccessStatusCode();
      using var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
      using var dst = new FileStream(
        zipPath,
        FileMode.Create,
        FileAccess.Write,
        FileShare.None
      );
      await src.CopyToAsync(dst).ConfigureAwait(false);
    }
    try
    {
      // ExtractToDirectory fails if files already exist, so an earlier staging of this version is
      // removed first.
      if (Directory.Exists(stageDir))
        Directory.Delete(stageDir, true);
      ZipFile.ExtractToDirectory(zipPath, stageDir);
    }
    finally
    {
      // The zip is removed whether or not extraction succeeded. A failed delete is ignored.
      try
      {
        File.Delete(zipPath);
      }
      catch
      {
        // ignore
      }
    }
    // A package without install.ps1 can't be applied by Apply, so staging fails here.
    if (!File.Exists(Path.Combine(stageDir, "install.ps1")))
      throw new InvalidOperationException("The downloaded package is missing install.ps1.");
    return stageDir;
  }

  /// <summary>
  /// Never reset, so at most one prompt appears per process, even if later checks stage newer
  /// versions.
  /// </summary>
  private bool _promptShown;

  /// <summary>
  /// Show the update prompt once, on its own STA thread.
  /// </summary>
  private void TryStartupPrompt()
  {
    if (_promptShown)
      return;
    _promptShown = true;
    Log($"prompt: available={AvailableVersion}");
    try
    {
      var t = new Thread(ShowPrompt)
      {
        IsBackground = true,
        Name = "CubePluginUpdatePrompt"
      };
      // WPF windows need an STA thread. Marking it as a background thread means it won't keep the
      // process alive.
      t.SetApartmentState(ApartmentState.STA);
      t.Start();
    }
    catch (Exception ex)
    {
      Log("prompt: thread start failed: " + ex.Message);
    }
  }

  /// <summary>
  /// Modal dialog built in code; UpdateChosen is true only if Update was clicked.
  /// </summary>
  private sealed class UpdatePromptWindow : Window
  {
    public bool UpdateChosen { get; private set; }

    public UpdatePromptWindow(string message)
    {
      Title = "ObvaRo plugin update";
      Width = 460;
      // Width is fixed and the height follows the wrapped message.
      SizeToContent = SizeToContent.Height;
      ResizeMode = ResizeMode.NoResize;
      WindowStartupLocation = WindowStartupLocation.CenterScreen;
      Topmost = true;
      Background = new System.Windows.Media.SolidColorBrush(
        System.Windows.Media.Color.FromRgb(0x2b, 0x2b, 0x2e)
      );
      Foreground = System.Windows.Media.Brushes.White;

      var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(22) };
      panel.Children.Add(
        new System.Windows.Controls.TextBlock
        {
          Text = message,
          TextWrapping = TextWrapping.Wrap,
          Foreground = System.Windows.Media.Brushes.White,
          FontSize = 13,
          Margin = new Thickness(0, 0, 0, 20)
        }
      );

      var row = new System.Windows.Controls.StackPanel
      {
        Orientation = System.Windows.Controls.Orientation.Horizontal,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Right
      };
      var btnUpdate = new System.Windows.Controls.Button
      {
        Content = "Update",
        Width = 110,
        Height = 32,
        Margin = new Thickness(0, 0, 10, 0),
        IsDefault = true
      };
      var btnCancel = new System.Windows.Controls.Button
      {
        Content = "Cancel",
        Width = 110,
        Height = 32,
        IsCancel = true
      };
      btnUpdate.Click += (_, __) =>
      {
        UpdateChosen = true;
        // Setting DialogResult closes the dialog and ends ShowDialog.
        DialogResult = true;
      };
      btnCancel.Click += (_, __) => DialogResult = false;
      row.Children.Add(btnUpdate);
      row.Children.Add(btnCancel);
      panel.Children.Add(row);
      Content = panel;
    }
  }

  /// <summary>
  /// Runs on the prompt thread and calls Apply from there. Any exception is logged, not rethrown.
  /// </summary>
  private void ShowPrompt()
  {
    try
    {
      var running = RunningVersion();
      var message =
        "A new version of the ObvaRo SimHub plugin is available.\n\n"
        + $"Installed:  v{running.Major}.{running.Minor}.{running.Build}\n"
        + "Available:  v"
        + AvailableVersion
        + "\n\n"
        + "Choose Update to install it now — SimHub will close and reopen automatically.";
      Log("prompt: showing dialog");
      var dlg = new UpdatePromptWindow(message);
      // Blocks this thread until the user picks a button or closes the window.
      dlg.ShowDialog();
      Log("prompt: update=" + dlg.UpdateChosen);
      if (dlg.UpdateChosen)
        Apply();
    }
    catch (Exception ex)
    {
      Log("prompt: show failed: " + ex.Message);
    }
  }

  /// <summary>Diagnostic breadcrumbs in the shared ObvaRo log.</summary>
  private static void Log(string line)
  {
    try
    {
      var dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ObvaRo"
      );
      Directory.CreateDirectory(dir);
      File.AppendAllText(
        Path.Combine(dir, "update.log"),
        $"{DateTime.Now:s} {line}{Environment.NewLine}"
      );
    }
    catch
    {
      // logging must never break the plugin
    }
  }

  private void Apply()
  {
    // Read once, so the checks and the launch below use the same folder.
    var staging = _stagingDir;
    if (!UpdateReady || string.IsNullOrEmpty(staging))
      return;
    var installer = Path.Combine(staging, "install.ps1");
    // The temp folder may have been cleaned since staging. In that case the update is marked not
    // ready and must be staged again.
    if (!File.Exists(installer))
    {
      StatusText = "The staged update is no longer available — restart SimHub and try again.";
      UpdateReady = false;
      return;
    }
    try
    {
      // Shell execution starts PowerShell as a separate process. Bypass lets the script run
      // whatever the machine's execution policy is, and -Relaunch is handed to the script.
      var psi = new ProcessStartInfo(
        "powershell.exe",
        "-NoProfile -ExecutionPolicy Bypass -File \""
          + installer
          + "\" -Relaunch"
      )
      {
        UseShellExecute = true,
        WorkingDirectory = staging
      };
      Process.Start(psi);
      // Apply only starts the script; it does not close SimHub itself.
      StatusText = "Updating — SimHub will close and reopen with the new version…";
    }
    catch (Exception ex)
    {
      StatusText = "Couldn't start the updater: " + ex.Message;
    }
  }
}
