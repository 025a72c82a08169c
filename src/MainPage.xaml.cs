/*
 * Runs a store page: at startup it checks the catalog server for a newer build of this app, loads
 * the app list into the pivot's lists, and fills the Start tile first with a static logo and then
 * with text notifications from the server. Each request appends a file name (status.json,
 * apps.json, tile.json) to CatalogUrl. Clicking an item stores it in currentApp and swaps the
 * pivot for a detail panel. The install button downloads that item's package into local storage,
 * polls progress every 200 ms and hands the finished file to the system launcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Windows.System;
using Windows.Storage;
using Windows.Networking.BackgroundTransfer;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Notifications;
using Windows.Data.Xml.Dom;
using Newtonsoft.Json;
using Windows.UI.Popups;

namespace NorlaRo
{
    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// Holds the whole catalog as deserialized from apps.json. Search and every list draw from
        /// it, and it stays empty if loading fails.
        /// </summary>
        private List<AppItem> allApps = new List<AppItem>();
        /// <summary>
        /// Set by OnAppClicked and read by InstallButton_Click, so an install refers to the item
        /// most recently opened.
        /// </summary>
        private AppItem currentApp;

        /// <summary>
        /// Parsed with System.Version for the update comparison, so it must stay a dotted number.
        /// </summary>
        private const string CurrentVersion = "0.1.1.0";
        /// <summary>
        /// An environment variable overrides the built-in base address. File names are appended
        /// with plain concatenation, so the value needs a trailing slash.
        /// </summary>
        private static readonly string CatalogUrl = Environment.GetEnvironmentVariable("NORLARO_CATALOG_URL") ?? "https://catalog.example/store/mobile/";

        public MainPage()
        {
            this.InitializeComponent();
            // The returned task is not awaited, so the constructor returns and the steps inside
            // continue as their network calls complete.
            InitializeAsync();
        }

        private async Task InitializeAsync()
        {
            // The update check, including the user's answer to its dialog, finishes before the
            // catalog is fetched. The fallback tile is posted before UpdateLiveTile clears and
            // replaces it.
            await CheckStoreUpdateAsync();
            await LoadAppsFromUrlAsync();
            SetFallbackTile();
            // UpdateLiveTile is async void, so InitializeAsync does not wait for it.
            UpdateLiveTile();
        }

        // ================= UPDATE =================
        private async Task CheckStoreUpdateAsync()
        {
            // Any failure in fetching, parsing or comparing ends the check without a message, and
            // startup moves on to the catalog load. For example, a missing latestVersion makes new
            // Version throw.
            try
            {
                HttpClient client = new HttpClient();
                string json = await client.GetStringAsync(CatalogUrl + "status.json");

                StoreStatus status = JsonConvert.DeserializeObject<StoreStatus>(json);
                Version latestVersion = new Version(status.latestVersion);
                Version currentVersion = new Version(CurrentVersion);

                if (latestVersion > currentVersion)
                {
                    MessageDialog dialog = new MessageDialog(
                        $"A new version ({status.latestVersion}) is available. Download and install it?",
                        "Store Update Available");

                    // ShowAsync returns once a command is chosen, so the download started here
                    // runs on after the check completes.
                    dialog.Commands.Add(new UICommand("Yes", async cmd =>
                    {
                        await DownloadAndInstallAppxAsync(status.downloadUrl, "NorlaRoUpdate.appx");
                    }));

                    dialog.Commands.Add(new UICommand("No"));
                    await dialog.ShowAsync();
                }
            }
            catch { }
        }

        /// <summary>
        /// Shape of status.json as bound by Json.NET.
        /// </summary>
        public class StoreStatus
        {
            public string latestVersion { get; set; }
            public string downloadUrl { get; set; }
        }

        /// <summary>
        /// Downloads a package into the local folder, replacing any earlier file of that name, and
        /// reports progress in the shared DownloadProgress and DownloadStatus controls. It then
        /// asks the system to open the file. Any exception along the way shows a single error
        /// dialog.
        /// </summary>
        private async Task DownloadAndInstallAppxAsync(string url, string fileName)
        {
            try
            {
                Uri fileUri = new Uri(url);
                StorageFile file = await ApplicationData.Current.LocalFolder.CreateFileAsync(fileName, CreationCollisionOption.ReplaceExisting);

                BackgroundDownloader downloader = new BackgroundDownloader();
                DownloadOperation downloadOperation = downloader.CreateDownload(fileUri, file);
                // The task is kept and awaited after polling, so a failed transfer still surfaces
                // as an exception.
                Task<DownloadOperation> downloadTask = downloadOperation.StartAsync().AsTask();

                // Polls until the status leaves Running, which happens on completion, error,
                // cancellation or pause.
                while (downloadOperation.Progress.Status == BackgroundTransferStatus.Running)
                {
                    // Skips updates until the server reports a total size. For example, 3,000,000
                    // of 12,000,000 bytes gives a bar value of 25 and the text 25%.
                    if (downloadOperation.Progress.TotalBytesToReceive > 0)
                    {
                        double progress = (double)downloadOperation.Progress.BytesReceived / downloadOperation.Progress.TotalBytesToReceive * 100.0;
                        DownloadProgress.Value = progress;
                        DownloadStatus.Text = $"Downloading update… {progress:F0}%";
                        // The controls become visible only once a size is known, since this path
                        // does not reveal them earlier.
                        DownloadProgress.Visibility = Visibility.Visible;
                        DownloadStatus.Visibility = Visibility.Visible;
                    }

                    await Task.Delay(200);
                }

                await downloadTask;

                DownloadProgress.Value = 100;
                DownloadStatus.Text = "Launching installer…";

                // Opens the file with whatever handler the system associates with its type.
                await Launcher.LaunchFileAsync(file);
            }
            catch (Exception)
            {
                await new MessageDialog("Failed to download the update.", "Error").ShowAsync();
            }
        }

        // ================= APP LOAD =================
        private async Task LoadAppsFromUrlAsync()
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    string json = await client.GetStringAsync(CatalogUrl + "apps.json");

                    // Replaces allApps entirely. The featured, games and dependencies lists are
                    // ToList snapshots, while AppsList and AllAppsList share the same list object.
                    allApps = JsonConvert.DeserializeObject<List<AppItem>>(json);

                    FeaturedGrid.ItemsSource = allApps.Where(a => a.Featured).ToList();
                    AppsList.ItemsSource = allApps;
                    AllAppsList.ItemsSource = allApps;
                    GamesList.ItemsSource = allApps.Where(a => a.IsGame).ToList();
                    DependenciesList.ItemsSource = allApps.Where(a => a.IsDependency).ToList();
                }
            }
            catch (Exception ex)
            {
                // Shows the exception message, and the lists keep whatever they held before.
                await new MessageDialog(ex.Message, "Failed to load store data").ShowAsync();
            }
        }

        // ================= TILE =================
        private void SetFallbackTile()
        {
            // Static tile built from packaged image assets for the medium, wide and large sizes.
            string tileXmlString =
@"
<tile>
  <visual branding='logo'>
    <binding template='TileMedium'>
      <image placement='peek' src='ms-appx:///Assets/Square150x150Logo.png'/>
      <text hint-style='caption'>NorlaRo</text>
    </binding>
    <binding template='TileWide'>
      <image placement='peek' src='ms-appx:///Assets/Wide310x150Logo.png'/>
      <text hint-style='caption'>NorlaRo</text>
    </binding>
    <binding template='TileLarge'>
      <image placement='center' src='ms-appx:///Assets/Square310x310Logo.png'/>
      <text hint-style='caption'>NorlaRo</text>
    </binding>
  </visual>
</tile>";

            var doc = new XmlDocument();
            doc.LoadXml(tileXmlString);

            var updater = TileUpdateManager.CreateTileUpdaterForApplication();
            // The queue lets later notifications rotate. Clear removes whatever the tile showed in
            // a previous run before the logo is posted.
            updater.EnableNotificationQueue(true);
            updater.Clear();
            updater.Update(new TileNotification(doc));
        }

        private async void UpdateLiveTile()
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    string json = await client.GetStringAsync(CatalogUrl + "tile.json");

                    // Parsed as dynamic, so tiles and each entry's title, line1 and line2 are
                    // looked up at run time.
                    dynamic data = JsonConvert.DeserializeObject(json);

                    var updater = TileUpdateManager.CreateTileUpdaterForApplication();
                    updater.EnableNotificationQueue(true);
                    // Clearing drops the fallback logo, so from here on the tile shows only the
                    // server's items.
                    updater.Clear();

                    int count = 0;
                    foreach (var tile in data.tiles)
                    {
                        // The notification queue holds at most five items, so later entries in
                        // tile.json are ignored.
                        if (count >= 5) break;

                        // Values go into the markup verbatim, so text containing characters such
                        // as < or & makes LoadXml throw and ends the update at that entry.
                        string tileContent =
$@"
<tile>
  <visual branding='nameAndLogo'>
    <binding template='TileMedium'>
      <text hint-style='caption'>{tile.title}</text>
      <text hint-style='captionSubtle'>{tile.line1}</text>
      <text hint-style='captionSubtle'>{tile.line2}</text>
    </binding>
    <binding template='TileWide'>
      <text hint-style='subtitle'>{tile.title}</text>
      <text hint-style='captionSubtle'>{tile.line1}</text>
      <text hint-style='captionSubtle'>{tile.line2}</text>
    </binding>
    <binding template='TileLarge'>
      <text hint-style='subtitle'>{tile.title}</text>
      <text hint-style='captionSubtle'>{tile.line1}</text>
      <text hint-style='captionSubtle'>{tile.line2}</text>
    </binding>
  </visual>
</tile>";

                        var tileXml = new XmlDocument();
                        tileXml.LoadXml(tileContent);
                        updater.Update(new TileNotification(tileXml));
                        count++;
                    }
                }
            }
            catch { }
        }

        // ================= APP PAGE =================
        private void OnAppClicked(object sender, ItemClickEventArgs e)
        {
            // Kept so InstallButton_Click knows which package to fetch.
            currentApp = (AppItem)e.ClickedItem;

            // IconPath must be an absolute URI, because a relative string makes the Uri
            // constructor throw.
            AppIcon.Source = new BitmapImage(new Uri(currentApp.IconPath));
            AppTitle.Text = currentApp.Name.ToUpper();
            AppDeveloper.Text = "Developer: " + currentApp.Developer;
            AppVersion.Text = "Version: " + currentApp.Version;
            AppDescription.Text = currentApp.Description;

            // Hides progress left from an earlier download and resets the button label.
            DownloadProgress.Visibility = Visibility.Collapsed;
            DownloadStatus.Visibility = Visibility.Collapsed;
            InstallButton.Content = "Install";

            // The detail panel and the pivot are toggled as a pair, and BackToPivot_Click reverses
            // the toggle.
            AppPage.Visibility = Visibility.Visible;
            MainPivot.Visibility = Visibility.Collapsed;
        }

        private void BackToPivot_Click(object sender, RoutedEventArgs e)
        {
            AppPage.Visibility = Visibility.Collapsed;
            MainPivot.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Uses the same download-poll-launch sequence as DownloadAndInstallAppxAsync, but for
        /// currentApp under its FileName. During polling only the bar moves, while the text stays
        /// at Downloading….
        /// </summary>
        private async void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DownloadProgress.Visibility = Visibility.Visible;
                DownloadStatus.Visibility = Visibility.Visible;
                DownloadProgress.Value = 0;
                DownloadStatus.Text = "Downloading…";

                Uri fileUri = new Uri(currentApp.DownloadUrl);
                StorageFile file = await ApplicationData.Current.LocalFolder.CreateFileAsync(currentApp.FileName, CreationCollisionOption.ReplaceExisting);

                BackgroundDownloader downloader = new BackgroundDownloader();
                DownloadOperation downloadOperation = downloader.CreateDownload(fileUri, file);

                Task<DownloadOperation> downloadTask = downloadOperation.StartAsync().AsTask();

                while (downloadOperation.Progress.Status == BackgroundTransferStatus.Running)
                {
                    if (downloadOperation.Progress.TotalBytesToReceive > 0)
                        DownloadProgress.Value = (double)downloadOperation.Progress.BytesReceived / downloadOperation.Progress.TotalBytesToReceive * 100.0;

                    await Task.Delay(200);
                }

                await downloadTask;

                DownloadProgress.Value = 100;
                DownloadStatus.Text = "Launching installer…";

                await Launcher.LaunchFileAsync(file);
            }
            catch (Exception)
            {
                await new MessageDialog("Download failed.", "Error").ShowAsync();
            }
        }

        // ================= SEARCH =================
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Empty or whitespace text clears the results instead of listing every app.
            if (string.IsNullOrWhiteSpace(SearchBox.Text))
            {
                SearchResults.ItemsSource = null;
                return;
            }

            // Lowercasing both sides gives a case-insensitive substring match, so the query "ap"
            // finds an app named Maps.
            string query = SearchBox.Text.ToLower();
            SearchResults.ItemsSource = allApps.Where(a => a.Name.ToLower().Contains(query)).ToList();
        }

        // ================= MODEL =================
        public class AppItem
        {
            /// <summary>
            /// Shape of each apps.json entry. The three flags decide which filtered lists include
            /// the item, and one item can appear in several.
            /// </summary>
            public string Name { get; set; }
            public string Developer { get; set; }
            public string Version { get; set; }
            public string Description { get; set; }
            public string IconPath { get; set; }
            public string DownloadUrl { get; set; }
            public string FileName { get; set; }
            public bool Featured { get; set; }
            public bool IsGame { get; set; }
            public bool IsDependency { get; set; }
        }
    }
}
