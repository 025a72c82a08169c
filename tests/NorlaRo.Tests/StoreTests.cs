/*
 * Runs the store app end to end against a local copy of its catalog and checks what its page shows
 * and does. StoreFixture starts a Python HTTP server on the catalog folder, sets the catalog URL,
 * feeds "Yes" as console input and runs the program's entry point on a background thread, then
 * hands the resulting MainPage to every test. The tests drive that shared page through the stub
 * controls' OnClick, OnItemClick and Text, and read what the stubs recorded in
 * MessageDialog.Shown, Launcher.Launched and the tile updater's Tiles. Because the page and these
 * records are shared, several tests take counts before acting and look only at what follows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json.Linq;
using Windows.System;
using Windows.UI.Notifications;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Xunit;

namespace NorlaRo.Tests
{
    // Serves stubs/catalog as the README does and starts the program as the host starts it, once for all tests.
    public sealed class StoreFixture : IDisposable
    {
        /// <summary>
        /// Walks five directories up from the test output folder to reach the stubs/catalog
        /// directory that the server serves and the tests compare against.
        /// </summary>
        public static readonly string Catalog = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/catalog"));

        /// <summary>
        /// Starts when the fixture is constructed, before the constructor body runs, serving the
        /// catalog on port 8080 of the loopback address only.
        /// </summary>
        private readonly Process server = Process.Start("python3", $"-m http.server 8080 --bind 127.0.0.1 --directory \"{Catalog}\"");

        public StoreFixture()
        {
            // The server process starts asynchronously, so this retries a TCP connection until the
            // port accepts one.
            StoreTests.WaitFor(() => { try { using (new TcpClient("127.0.0.1", 8080)) return true; } catch (SocketException) { return false; } });
            // Must be set before the entry point runs; the URL points at the store/mobile folder
            // inside the served catalog.
            Environment.SetEnvironmentVariable("NORLARO_CATALOG_URL", "http://127.0.0.1:8080/store/mobile/");
            // The first dialog's ShowAsync reads "Yes" and runs that command; once the reader is
            // empty, later reads give null, which matches no label and simply closes the dialog.
            Console.SetIn(new StringReader("Yes\n"));
            // Application.Start sleeps forever, so the entry point gets its own thread, and
            // IsBackground lets the test process exit anyway.
            new Thread(() => typeof(MainPage).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] })) { IsBackground = true }.Start();
            StoreTests.WaitFor(() => (Window.Current.Content as Frame)?.Content is MainPage);
            Page = (MainPage)((Frame)Window.Current.Content).Content;
            // Waiting for DependenciesList to fill means tests start only after the catalog has
            // loaded far enough for at least that list to have items.
            StoreTests.WaitFor(() => StoreTests.Names(Page, "DependenciesList").Any());
        }

        public MainPage Page { get; }

        public void Dispose() => server.Kill();
    }

    public class StoreTests : IClassFixture<StoreFixture>
    {
        private readonly MainPage page;

        public StoreTests(StoreFixture fixture)
        {
            page = fixture.Page;
        }

        /// <summary>
        /// Polls every 50 ms for up to 15 seconds, then asserts the condition once more, so a
        /// timeout fails the test instead of passing silently.
        /// </summary>
        internal static void WaitFor(Func<bool> condition)
        {
            for (var watch = Stopwatch.StartNew(); !condition() && watch.ElapsedMilliseconds < 15000;)
                Thread.Sleep(50);
            Assert.True(condition());
        }

        /// <summary>
        /// A list whose ItemsSource is still null gives an empty sequence; any other ItemsSource
        /// must be an IEnumerable of AppItem or the cast throws.
        /// </summary>
        internal static IEnumerable<string> Names(MainPage page, string list) =>
            ((IEnumerable<MainPage.AppItem>)((ListViewBase)page.FindName(list)).ItemsSource ?? new MainPage.AppItem[0]).Select(a => a.Name);

        [Fact]
        public void StartFillsTheListsFromTheCatalog()
        {
            Assert.Equal(new[] { "Weather Now" }, Names(page, "FeaturedGrid"));
            Assert.Equal(new[] { "Weather Now", "Block Puzzle", "VCLibs Runtime", "Unit Converter" }, Names(page, "AppsList"));
            Assert.Equal(Names(page, "AppsList"), Names(page, "AllAppsList"));
            Assert.Equal(new[] { "Block Puzzle" }, Names(page, "GamesList"));
            Assert.Equal(new[] { "VCLibs Runtime" }, Names(page, "DependenciesList"));
        }

        private FrameworkElement Element(string name) => (FrameworkElement)page.FindName(name);

        private string Text(string name) => ((TextBlock)page.FindName(name)).Text;

        private static string Served(string file) => Path.Combine(StoreFixture.Catalog, "files", file);

        private static string Local(string file) => Path.Combine(AppContext.BaseDirectory, "LocalState", file);

        [Fact]
        public void StoreUpdateIsDownloadedAndLaunchedOnYesOnly()
        {
            // This relies on the fixture's "Yes" answer to the update dialog shown during startup.
            WaitFor(() => Launcher.Launched.Contains(Local("NorlaRoUpdate.appx")));
            Assert.Equal(File.ReadAllBytes(Served("NorlaRoUpdate.appx")), File.ReadAllBytes(Local("NorlaRoUpdate.appx")));

            // The downloaded file is removed first so that its absence afterwards proves that "No"
            // stopped a new download.
            File.Delete(Local("NorlaRoUpdate.appx"));
            int launched = Launcher.Launched.Count, dialogs = MessageDialog.Shown.Count;
            Console.SetIn(new StringReader("No\n"));
            // Created directly rather than through the Frame, so it is a second page whose startup
            // shows a dialog read from the new "No" input.
            var second = (MainPage)Activator.CreateInstance(typeof(MainPage));
            WaitFor(() => Names(second, "AppsList").Any());
            // Single fails unless exactly one dialog was shown after the count was taken.
            Assert.Equal("Store Update Available", MessageDialog.Shown.Skip(dialogs).Single().Title);
            Assert.False(File.Exists(Local("NorlaRoUpdate.appx")));
            Assert.Equal(launched, Launcher.Launched.Count);
        }

        [Fact]
        public void LiveTilesShowTheFirstFiveCatalogTiles()
        {
            // Each expected entry joins title, line1 and line2 with "|", matching the order of the
            // text nodes in each notification's TileMedium binding.
            var expected = JObject.Parse(File.ReadAllText(Path.Combine(StoreFixture.Catalog, "store/mobile/tile.json")))["tiles"]
                .Take(5).Select(t => $"{t["title"]}|{t["line1"]}|{t["line2"]}").ToList();
            WaitFor(() => TileUpdateManager.CreateTileUpdaterForApplication().Tiles
                .Select(n => string.Join("|", n.Content.SelectNodes("//binding[@template='TileMedium']/text").Cast<XmlNode>().Select(x => x.InnerText)))
                .SequenceEqual(expected));
        }

        [Fact]
        public void AppPageShowsTheClickedGameAndBackReturnsToThePivot()
        {
            var games = (ListViewBase)page.FindName("GamesList");
            var game = ((IEnumerable<MainPage.AppItem>)games.ItemsSource).Single();
            games.OnItemClick(game);
            // The expected title is the game's name in capitals, so "Block Puzzle" must show as
            // "BLOCK PUZZLE".
            Assert.Equal(new[] { "BLOCK PUZZLE", "Developer: Tetra Games", "Version: 2.0.1.0", game.Description },
                new[] { "AppTitle", "AppDeveloper", "AppVersion", "AppDescription" }.Select(Text));
            Assert.Equal(Visibility.Visible, Element("AppPage").Visibility);
            Assert.Equal(Visibility.Collapsed, Element("MainPivot").Visibility);

            // The back button is taken as the only Button directly inside AppPage's first child
            // element.
            Element("AppPage").Children[0].Children.OfType<Button>().Single().OnClick();
            Assert.Equal(Visibility.Collapsed, Element("AppPage").Visibility);
            Assert.Equal(Visibility.Visible, Element("MainPivot").Visibility);
        }

        [Fact]
        public void InstallDownloadsAndLaunchesTheAppOrSaysItFailed()
        {
            var apps = (ListViewBase)page.FindName("AllAppsList");
            var app = ((IEnumerable<MainPage.AppItem>)apps.ItemsSource).Last();
            apps.OnItemClick(app);
            ((Button)page.FindName("InstallButton")).OnClick();
            WaitFor(() => Launcher.Launched.Contains(Local(app.FileName)));
            Assert.Equal(File.ReadAllBytes(Served(app.FileName)), File.ReadAllBytes(Local(app.FileName)));
            // A finished download must leave the progress bar at 100.
            Assert.Equal(100, ((ProgressBar)page.FindName("DownloadProgress")).Value);
            Assert.Equal("Launching installer…", Text("DownloadStatus"));

            int dialogs = MessageDialog.Shown.Count;
            // The made-up item's URL gets ".gone" appended, a file the server does not serve, so
            // the download fails and the page should show the failure dialog.
            apps.OnItemClick(new MainPage.AppItem { Name = "Gone", IconPath = app.IconPath, DownloadUrl = app.DownloadUrl + ".gone", FileName = "Gone.appx" });
            ((Button)page.FindName("InstallButton")).OnClick();
            WaitFor(() => MessageDialog.Shown.Skip(dialogs).Any(d => d.Content == "Download failed."));
        }

        [Fact]
        public void SearchListsTheAppsWhoseNamesHoldTheTextInAnyCase()
        {
            var box = (TextBox)page.FindName("SearchBox");
            // "ER" finds "Weather Now" and "Unit Converter", both containing "er", but neither
            // "Block Puzzle" nor "VCLibs Runtime", so the match ignores case.
            box.Text = "ER";
            Assert.Equal(new[] { "Weather Now", "Unit Converter" }, Names(page, "SearchResults"));
            // Text that is only spaces must clear the results to null rather than list every app.
            box.Text = "  ";
            Assert.Null(((ListViewBase)page.FindName("SearchResults")).ItemsSource);
        }

        [Fact]
        public async Task UnreachableCatalogShowsTheLoadFailureAndNoUpdate()
        {
            // Runs a separate program, so this page's failure cannot touch the shared fixture;
            // port 1 normally has no listener, so loading the catalog fails.
            var start = new ProcessStartInfo("dotnet", "NorlaRo.dll") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardInput = true, RedirectStandardOutput = true };
            start.Environment["NORLARO_CATALOG_URL"] = "http://127.0.0.1:1/store/mobile/";
            using var program = Process.Start(start);
            // Closing input makes every dialog's read give null, so no dialog can wait forever for
            // an answer.
            program.StandardInput.Close();
            string written = "", line;
            try
            {
                // Each line must arrive within 20 seconds or WaitAsync throws; lines before the
                // failure message are collected to check that no update dialog was written.
                while ((line = await program.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(20))) != null && !line.StartsWith("Failed to load store data"))
                    written += line;
            }
            finally
            {
                // Application.Start never returns, so the child process is killed even when the
                // failure line was found.
                program.Kill();
            }
            Assert.StartsWith("Failed to load store data", line);
            Assert.DoesNotContain("Store Update Available", written);
        }
    }
}
