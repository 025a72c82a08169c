// Stand-in for the UWP platform's Windows Runtime services that NorlaRo calls: dialogs on the console, the app's local
// folder, downloads over HttpClient, the launcher (no installer here: it only reports the file), live tiles and tile XML.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Windows.Storage;
using IO = System.IO;

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        // The platform's operations are tasks here already.
        public static Task<T> AsTask<T>(this Task<T> operation) => operation;
    }
}

namespace Windows.UI.Popups
{
    public delegate void UICommandInvokedHandler(UICommand command);

    public sealed class UICommand
    {
        public UICommand(string label, UICommandInvokedHandler action = null)
        {
            Label = label;
            Invoked = action;
        }

        public string Label { get; }

        public UICommandInvokedHandler Invoked { get; }
    }

    public sealed class MessageDialog
    {
        /// <summary>
        /// UWP's MessageDialog has no such record; this queue collects every dialog whose ShowAsync
        /// was called, in order, so callers can inspect what was shown.
        /// </summary>
        public static readonly ConcurrentQueue<MessageDialog> Shown = new ConcurrentQueue<MessageDialog>();

        public MessageDialog(string content, string title)
        {
            Content = content;
            Title = title;
        }

        public string Content { get; }

        public string Title { get; }

        public IList<UICommand> Commands { get; } = new List<UICommand>();

        // Writes the dialog and reads one line: a command's label runs that command, anything else closes it.
        public async Task<UICommand> ShowAsync()
        {
            Shown.Enqueue(this);
            Console.WriteLine($"{Title}: {Content} {string.Join(" ", Commands.Select(c => $"[{c.Label}]"))}");
            string line = await Task.Run(() => Console.In.ReadLine());
            UICommand command = Commands.FirstOrDefault(c => c.Label == line);
            command?.Invoked?.Invoke(command);
            return command;
        }
    }
}

namespace Windows.Storage
{
    public enum CreationCollisionOption { ReplaceExisting }

    public sealed class ApplicationData
    {
        public static ApplicationData Current { get; } = new ApplicationData();

        /// <summary>
        /// The local folder here is a LocalState directory beside the program, not the app
        /// package's data folder that UWP gives.
        /// </summary>
        public StorageFolder LocalFolder { get; } = new StorageFolder(IO.Path.Combine(AppContext.BaseDirectory, "LocalState"));
    }

    public sealed class StorageFolder
    {
        internal StorageFolder(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public Task<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options)
        {
            Directory.CreateDirectory(Path);
            var file = new StorageFile(IO.Path.Combine(Path, desiredName));
            File.Create(file.Path).Dispose();
            return Task.FromResult(file);
        }
    }

    public sealed class StorageFile
    {
        internal StorageFile(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }
}

namespace Windows.Networking.BackgroundTransfer
{
    public enum BackgroundTransferStatus { Idle, Running, Completed, Error }

    public struct BackgroundDownloadProgress
    {
        public ulong BytesReceived;
        public ulong TotalBytesToReceive;
        public BackgroundTransferStatus Status;
    }

    public sealed class BackgroundDownloader
    {
        public DownloadOperation CreateDownload(Uri uri, StorageFile resultFile) => new DownloadOperation(uri, resultFile);
    }

    public sealed class DownloadOperation
    {
        private readonly Uri uri;
        private readonly StorageFile file;
        private BackgroundDownloadProgress progress;

        internal DownloadOperation(Uri uri, StorageFile file)
        {
            this.uri = uri;
            this.file = file;
        }

        public BackgroundDownloadProgress Progress => progress;

        /// <summary>
        /// The transfer runs inside this process with HttpClient, not in the system's background
        /// transfer service as in UWP, so it ends with the program.
        /// </summary>
        public Task<DownloadOperation> StartAsync()
        {
            progress.Status = BackgroundTransferStatus.Running;
            return DownloadAsync();
        }

        private async Task<DownloadOperation> DownloadAsync()
        {
            try
            {
                using var client = new HttpClient();
                using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                progress.TotalBytesToReceive = (ulong)(response.Content.Headers.ContentLength ?? 0);
                using (Stream source = await response.Content.ReadAsStreamAsync(), target = File.Create(file.Path))
                {
                    var buffer = new byte[16384];
                    int read;
                    while ((read = await source.ReadAsync(buffer)) > 0)
                    {
                        await target.WriteAsync(buffer.AsMemory(0, read));
                        progress.BytesReceived += (ulong)read;
                    }
                }
                progress.Status = BackgroundTransferStatus.Completed;
                return this;
            }
            catch
            {
                progress.Status = BackgroundTransferStatus.Error;
                throw;
            }
        }
    }
}

namespace Windows.System
{
    public static class Launcher
    {
        public static readonly ConcurrentQueue<string> Launched = new ConcurrentQueue<string>();

        /// <summary>
        /// Unlike UWP, which opens the file with its default handler, this stub only prints and
        /// records the path and reports whether the file exists.
        /// </summary>
        public static Task<bool> LaunchFileAsync(StorageFile file)
        {
            Console.WriteLine("Launching " + file.Path);
            Launched.Enqueue(file.Path);
            return Task.FromResult(File.Exists(file.Path));
        }
    }
}

namespace Windows.UI.Notifications
{
    using Windows.Data.Xml.Dom;

    public static class TileUpdateManager
    {
        private static readonly TileUpdater Updater = new TileUpdater();

        public static TileUpdater CreateTileUpdaterForApplication() => Updater;
    }

    public sealed class TileUpdater
    {
        private readonly List<TileNotification> tiles = new List<TileNotification>();
        private bool queue;

        /// <summary>
        /// UWP's TileUpdater offers no list of its notifications; this copy of the held
        /// notifications lets callers read what the tile would show.
        /// </summary>
        public IReadOnlyList<TileNotification> Tiles
        {
            get { lock (tiles) return tiles.ToArray(); }
        }

        public void EnableNotificationQueue(bool enable) => queue = enable;

        public void Clear()
        {
            lock (tiles) tiles.Clear();
        }

        // With the queue on, the tile cycles through the last five notifications; without it, it shows the last one.
        public void Update(TileNotification notification)
        {
            lock (tiles)
            {
                if (!queue) tiles.Clear();
                tiles.Add(notification);
                if (tiles.Count > 5) tiles.RemoveAt(0);
            }
        }
    }

    public sealed class TileNotification
    {
        public TileNotification(XmlDocument content)
        {
            Content = content;
        }

        public XmlDocument Content { get; }
    }
}

namespace Windows.Data.Xml.Dom
{
    public sealed class XmlDocument : global::System.Xml.XmlDocument { }
}
