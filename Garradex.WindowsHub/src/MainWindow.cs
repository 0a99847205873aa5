/*
 * Shows the account's product catalog as rows with install, update, repair or view actions, and
 * offers HUB self-update and rollback. Most async UI work goes through Work, which uses the busy
 * flag to run one operation at a time, disables the refresh and account buttons meanwhile, and
 * shows any error in the status text. Refresh fetches the catalog, decides whether another HUB
 * release is offered, rebuilds the rows through Render, and completes prepared installs. It runs
 * on load, on each idle activation and after sign-in changes, while a 15-second timer also
 * completes prepared installs when idle.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Garradex.WindowsHub;
/// <summary>Main HUB window: catalog, account access, product installs, HUB updates and cancellation.</summary>
public partial class MainWindow : Window
{
    private readonly DeviceStore device = new();
    private readonly HubUpdater updater = new();
    private readonly ApiClient api;
    private readonly Installer installer;
    /// <summary>
    /// Cancelled when the window closes so pending catalog, sign-in and download awaits end; Work
    /// swallows the resulting OperationCanceledException.
    /// </summary>
    private readonly CancellationTokenSource closing = new();
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Null when no HUB release is offered or it matches the running build; set by Refresh and read
    /// by HubUpdateClick.
    /// </summary>
    private JsonElement? hubRelease;
    private string? accessOffer;
    /// <summary>
    /// Set only by Work, but also checked directly by the Activated handler, the timer and
    /// DevicesClick so they never overlap a running operation.
    /// </summary>
    private bool busy;
    public MainWindow()
    {
        InitializeComponent();
        api = new(device, null); installer = new(device, null);
        // Register/start after the shell is laid out.
        Loaded += async (_, _) =>
        {
            // Registration and start run on a thread-pool thread so the window stays responsive; a
            // failure only sets the status text and the first Refresh still runs.
            try { await Task.Run(() => { ServiceRegistration.Register(AppContext.BaseDirectory); ServiceRegistration.Start(AppContext.BaseDirectory); }); }
            catch (Exception error) { StatusText.Text = error.Message; }
            await Refresh();
        };
        // IsLoaded skips activations that come before Loaded, so the first catalog load is always
        // the one after service registration.
        Activated += async (_, _) => { if (IsLoaded && !busy) await Refresh(); };
        timer.Tick += async (_, _) =>
        {
            // A tick while busy is skipped, so completion never runs alongside an install's own
            // CompletePrepared call.
            if (busy) return;
            // An IOException leaves the status unchanged and the next tick tries again; an empty
            // result also leaves the status alone.
            try { var lines = await Task.Run(installer.CompletePrepared); if (lines.Length > 0) StatusText.Text = string.Join("\n", lines); }
            catch (IOException) { }
            catch (Exception error) { StatusText.Text = error.Message; }
        };
        timer.Start();
        // The timer stops first so no tick starts during teardown, and the token is cancelled
        // before its source is disposed.
        Closed += (_, _) => { timer.Stop(); closing.Cancel(); api.Dispose(); closing.Dispose(); };
    }
    private async Task Work(Func<Task> action)
    {
        // A call made while busy returns at once without running its action, so a second click is
        // dropped rather than queued.
        if (busy) return; busy = true; RefreshButton.IsEnabled = AccountButton.IsEnabled = false;
        try { await action(); }
        catch (OperationCanceledException) { }
        catch (Exception error) { StatusText.Text = error.Message; }
        finally { busy = false; RefreshButton.IsEnabled = AccountButton.IsEnabled = true; DevicesButton.IsEnabled = api.SignedIn; }
    }
    private async Task Refresh() => await Work(async () =>
    {
        var catalog = await api.Catalog(closing.Token);
        // A full t808-hub release wins; without one, hub_channel releases with a windows x64
        // platform are ordered by their published_at text, newest first. If nothing matches,
        // FirstOrDefault yields a default element whose kind is Undefined.
        var availableHubRelease = catalog.GetProperty("releases").EnumerateArray()
            .FirstOrDefault(r => JsonFields.S(r, "product_slug") == "t808-hub" && JsonFields.S(r, "kind") == "full");
        if (availableHubRelease.ValueKind == JsonValueKind.Undefined) availableHubRelease = catalog.GetProperty("releases").EnumerateArray()
            .Where(r => JsonFields.S(r, "product_slug") == "t808-hub" && JsonFields.S(r, "kind") == "hub_channel" && r.TryGetProperty("platforms", out var plats) && plats.EnumerateArray().Any(p => JsonFields.S(p, "platform") == "windows" && JsonFields.S(p, "architecture") == "x64"))
            .OrderByDescending(r => JsonFields.Optional(r, "published_at")).FirstOrDefault();
        // Normalizes the build tag before comparing, e.g. "2.1.0-rc3" becomes "2.1.0rc3" and
        // "2.1.0-stable" becomes "2.1.0". Any textual difference from the release version shows
        // the update panel.
        var current = BuildInfo.Value.Replace("-rc", "rc", StringComparison.OrdinalIgnoreCase).Replace("-stable", "", StringComparison.OrdinalIgnoreCase);
        hubRelease = availableHubRelease.ValueKind == JsonValueKind.Undefined || current == HubUpdater.ReleaseVersion(availableHubRelease) ? null : availableHubRelease;
        UpdatePanel.Visibility = hubRelease.HasValue ? Visibility.Visible : Visibility.Collapsed;
        if (hubRelease.HasValue) UpdateText.Text = $"HUB {HubUpdater.ReleaseVersion(hubRelease.Value)} is available.";
        Render(catalog); StatusText.Text = ""; await FolderSetup.PeriodicCheck();
        var lines = await Task.Run(installer.CompletePrepared); if (lines.Length > 0) StatusText.Text = string.Join("\n", lines);
    });
    private void AccessOfferClick(object sender, RoutedEventArgs e) { if (accessOffer != null) ApiClient.OpenBrowser(accessOffer); }
    private async void RefreshClick(object sender, RoutedEventArgs e) => await Refresh();
    /// <summary>Begin the RFC 8628 device sign-in flow through the browser.</summary>
    private async void AccountClick(object sender, RoutedEventArgs e)
    {
        if (api.SignedIn)
        {
            // Sign-out bypasses Work: rows are cleared at once, then Refresh reloads the catalog
            // for the signed-out state.
            api.SignOut(); Products.Children.Clear(); EmptyText.Visibility = Visibility.Visible; AccessText.Text = "Sign in to find your plugins."; await Refresh(); return;
        }
        await Work(async () =>
        {
            var authorization = await api.Begin(closing.Token);
            StatusText.Text = "Finish signing in through your browser.";
            // Opens the verification URL that already carries the user code, so the user only
            // confirms in the browser.
            ApiClient.OpenBrowser(JsonFields.S(authorization, "verification_uri_complete"));
            await api.Finish(authorization, closing.Token);
        });
        // Refresh runs after Work returns, because a call made inside Work would be dropped while
        // busy is still true.
        await Refresh();
    }
    private async void HubUpdateClick(object sender, RoutedEventArgs e) => await Work(async () =>
    {
        // A refresh may have cleared the release since the panel was shown.
        if (!hubRelease.HasValue) return;
        StatusText.Text = "Downloading and verifying the HUB update…";
        var prepared = await updater.Prepare(api, hubRelease.Value, closing.Token);
        // The new agent is started with --handoff before the activated HUB, and the window
        // then closes so the running files can be replaced.
        var executable = updater.Activate(prepared);
        HubUpdater.Start(Path.Combine(prepared, HubUpdater.AgentExe), "--handoff");
        HubUpdater.Start(executable);
        Close();
    });
    private async void RollbackClick(object sender, RoutedEventArgs e) => await Work(async () =>
    {
        // Rollback only yields the restored HUB executable, and this window closes so that HUB
        // takes over.
        var executable = await Task.Run(updater.Rollback);
        HubUpdater.Start(executable);
        Close();
    });
    private async void FoldersClick(object sender, RoutedEventArgs e) => await Work(async () =>
    {
        // Folder setup finishes before the status message claims the folders are ready.
        await FolderSetup.Request();
        StatusText.Text = "Plugin folders are ready. Future installs need no administrator prompt.";
    });

    private async void DevicesClick(object sender, RoutedEventArgs e)
    {
        // The devices dialog is modal and does not go through Work, so the busy check here keeps
        // it from opening during an operation.
        if (busy || !api.SignedIn) return;
        new DevicesWindow(api) { Owner = this }.ShowDialog();
        // The dialog can sign the account out, in which case the rows are cleared before the
        // catalog is reloaded.
        if (!api.SignedIn) { Products.Children.Clear(); EmptyText.Visibility = Visibility.Visible; AccessText.Text = "Sign in to find your plugins."; }
        await Refresh();
    }
    /// <summary>Deterministic per-product accent color.</summary>
    private static Brush Accent(string slug) => (Brush)new BrushConverter().ConvertFromString(slug switch
    {
        "t808-spectrace" => "#F1BC70", "t808-venom" => "#D7FF3F", "t808-bandshift" => "#7CDCF0", "t808-lowlight" => "#91D9AE", "t808-phantom" => "#C099FF",
        "t808-mirrorforce" => "#F2AEC6", "t808-groovecut" => "#49DCCB", "t808-contortion" => "#F48D72", "t808-parallax" => "#829FE8", "t808-nightpress" => "#BCD77B", _ => "#F28C91",
    })!;
    /// <summary>
    /// Rebuilds every row from scratch. The access text starts as connected with the icon and offer
    /// hidden; an active subscription then overrides the text and hides the offer.
    /// </summary>
    private void Render(JsonElement catalog)
    {
        Products.Children.Clear();
        var installed = Installer.InstalledProducts(); var catalogReleases = catalog.GetProperty("releases").EnumerateArray().ToArray();
        AccessText.Text = "Your account is connected."; AccessIcon.Visibility = Visibility.Collapsed; AccessOffer.Visibility = Visibility.Collapsed;
        if (catalog.TryGetProperty("subscription_offer", out var subscriptionOffer) && subscriptionOffer.ValueKind == JsonValueKind.Object)
        { accessOffer = JsonFields.S(subscriptionOffer, "purchase_url"); AccessOffer.Visibility = Visibility.Visible; }
        if (catalog.TryGetProperty("subscription", out var subscriptionValue) && subscriptionValue.ValueKind == JsonValueKind.Object)
        {
            var grace = JsonFields.S(subscriptionValue, "status") == "payment_grace";
            AccessText.Text = grace ? "GARRADEX ALL ACCESS · Payment grace" : "GARRADEX ALL ACCESS · Active"; AccessText.Foreground = grace ? Brushes.Gold : (Brush)FindResource("Ink");
            AccessIcon.Source = new BitmapImage(new(ApiClient.Origin, "/assets/product-icons/garradex-all-access.png")); AccessIcon.Visibility = Visibility.Visible; AccessOffer.Visibility = Visibility.Collapsed;
        }
        foreach (var product in catalog.GetProperty("products").EnumerateArray())
        {
            var id = JsonFields.S(product, "product_id"); var slug = JsonFields.S(product, "slug"); var accent = Accent(slug);
            var row = new Grid { Margin = new(0, 0, 0, 12) }; row.Background = (Brush)FindResource("Panel");
            // Columns: a 4-pixel accent strip, a 92-pixel icon cell, a stretching text body and an
            // auto-sized action button.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(new Border { Background = accent });
            var icon = new Image { Width = 64, Height = 64, Margin = new(14), Stretch = Stretch.Uniform };
            // Any failure building the icon leaves it blank and the row is still shown.
            try { icon.Source = new BitmapImage(new(ApiClient.Origin, "/assets/product-icons/" + Uri.EscapeDataString(slug) + ".png")); } catch { }
            Grid.SetColumn(icon, 1); row.Children.Add(icon);
            var body = new StackPanel { Margin = new(0, 18, 12, 18) }; Grid.SetColumn(body, 2); row.Children.Add(body);
            body.Children.Add(new TextBlock { Text = JsonFields.S(product, "name"), FontWeight = FontWeights.Bold, FontSize = 17 });
            body.Children.Add(new TextBlock { Text = slug switch { "t808-spectrace" => "Analyzer", "t808-venom" => "Hybrid synth", "t808-bandshift" => "Equalizer", "t808-lowlight" => "Bass alignment", "t808-mirrorforce" => "Reference A/B", "t808-phantom" => "Multi-effect", "t808-groovecut" => "Loop control", "t808-contortion" => "Distortion", "t808-parallax" => "Filter", "t808-nightpress" => "Compressor", _ => "Plugin" }, Foreground = accent, Margin = new(0, 4, 0, 0) });
            var releases = catalogReleases.Where(r => JsonFields.S(r, "product_id") == id).ToArray();
            // The stable release is preferred, then any release for the product; with none, the
            // row reads "Windows build pending".
            var selected = releases.FirstOrDefault(r => JsonFields.S(r, "channel") == "stable"); if (selected.ValueKind == JsonValueKind.Undefined) selected = releases.FirstOrDefault();
            var available = selected.ValueKind != JsonValueKind.Undefined; var current = installed.GetValueOrDefault(id);
            // An access_source such as "all_access" is shown as "all access" after the
            // installed-version or format text.
            body.Children.Add(new TextBlock { Text = available ? (current == null ? "VST3 + CLAP" : $"Installed {current.Version}") + (string.IsNullOrEmpty(JsonFields.Optional(product, "access_source")) ? "" : " · " + JsonFields.Optional(product, "access_source").Replace('_', ' ')) : "Windows build pending", Foreground = (Brush)FindResource("Muted"), Margin = new(0, 5, 0, 0) });
            // GetBoolean throws on a missing or non-boolean value; since Render runs inside Work,
            // that error ends up in the status text.
            var owned = product.GetProperty("owned").GetBoolean();
            var action = new Button { Margin = new(8, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center, MinWidth = 120 };
            Grid.SetColumn(action, 3); row.Children.Add(action);
            if (owned && available)
            {
                // Clone keeps the release usable in the click handler after the catalog document
                // behind it is gone.
                var installSelected = selected.Clone();
                // A version equal to or below the installed one is offered as Repair. A tag that
                // Version cannot read, such as one with an rc suffix, is compared as text instead:
                // Update where the tags differ, Repair where they are equal.
                var beta = JsonFields.S(installSelected, "channel") == "beta"; var offered = JsonFields.S(installSelected, "version"); action.Content = current == null ? (beta ? "Install beta" : "Install") : (Version.TryParse(offered, out var offeredVersion) && Version.TryParse(current.Version, out var installedVersion) ? offeredVersion > installedVersion : offered != current.Version) ? "Update" : "Repair";
                action.Click += async (_, _) => await Work(async () => {
                    await FolderSetup.Request();
                    StatusText.Text = "Downloading and verifying " + JsonFields.S(product, "name") + "…";
                    // The verified download is prepared first, then CompletePrepared runs on a
                    // background thread and its lines replace the status text.
                    await installer.Prepare(api, installSelected, closing.Token);
                    var lines = await Task.Run(installer.CompletePrepared); StatusText.Text = string.Join("\n", lines);
                });
            }
            else if (!owned)
            {
                action.Content = "View product";
                // Products not owned open their store page in the browser instead of installing.
                action.Click += (_, _) => ApiClient.OpenBrowser("https://garradex.example/products/" + Uri.EscapeDataString(slug));
            }
            else
            {
                action.Content = "Coming to Windows";
                action.IsEnabled = false;
            }
            // Screen readers hear the button label followed by the product name, so rows with the
            // same label stay distinct.
            AutomationProperties.SetName(action, action.Content + " " + JsonFields.S(product, "name"));
            Products.Children.Add(row);
        }
        // The empty message shows only when the catalog listed no products.
        EmptyText.Visibility = Products.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}
