using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using NorlaRo;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Xunit;

namespace NorlaRo.Tests
{
    // Serves stubs/catalog as the README does and starts the program as the host starts it, once for all tests.
    public sealed class StoreFixture : IDisposable
    {
        public static readonly string Catalog = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/catalog"));

        private readonly Process server = Process.Start("python3", $"-m http.server 8080 --bind 127.0.0.1 --directory \"{Catalog}\"");

        public StoreFixture()
        {
            StoreTests.WaitFor(() => { try { using (new TcpClient("127.0.0.1", 8080)) return true; } catch (SocketException) { return false; } });
            Environment.SetEnvironmentVariable("NORLARO_CATALOG_URL", "http://127.0.0.1:8080/store/mobile/");
            Console.SetIn(new StringReader(""));
            new Thread(() => typeof(MainPage).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] })) { IsBackground = true }.Start();
            StoreTests.WaitFor(() => (Window.Current.Content as Frame)?.Content is MainPage);
            Page = (MainPage)((Frame)Window.Current.Content).Content;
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

        internal static void WaitFor(Func<bool> condition)
        {
            for (var watch = Stopwatch.StartNew(); !condition() && watch.ElapsedMilliseconds < 15000;)
                Thread.Sleep(50);
            Assert.True(condition());
        }

        private IEnumerable<string> Names(string list) =>
            ((IEnumerable<MainPage.AppItem>)((ListViewBase)page.FindName(list)).ItemsSource ?? new MainPage.AppItem[0]).Select(a => a.Name);

        [Fact]
        public void StartFillsTheListsFromTheCatalog()
        {
            WaitFor(() => Names("DependenciesList").Any());
            Assert.Equal(new[] { "Weather Now" }, Names("FeaturedGrid"));
            Assert.Equal(new[] { "Weather Now", "Block Puzzle", "VCLibs Runtime", "Unit Converter" }, Names("AppsList"));
            Assert.Equal(Names("AppsList"), Names("AllAppsList"));
            Assert.Equal(new[] { "Block Puzzle" }, Names("GamesList"));
            Assert.Equal(new[] { "VCLibs Runtime" }, Names("DependenciesList"));
        }
    }
}
