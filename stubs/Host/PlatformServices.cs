// Part of the headless host, a stand-in for Xamarin.Forms' Android platform, which does not run on
// these machines: the platform services Xamarin.Forms asks of it, with one main thread on which the
// app's events, WebClient completions and awaited continuations run, as on a device.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace HeadlessHost
{
    // The main thread: runs what is posted to it, one action at a time, in order.
    public sealed class MainThread : SynchronizationContext
    {
        private readonly BlockingCollection<Action> lstQueue = new BlockingCollection<Action>();
        private readonly Thread objThread;

        public MainThread()
        {
            objThread = new Thread(Loop) { IsBackground = true, Name = "main" };
            objThread.Start();
        }

        public bool IsCurrent => Thread.CurrentThread == objThread;

        public override void Post(SendOrPostCallback callback, object state)
        {
            lstQueue.Add(() => callback(state));
        }

        public override void Send(SendOrPostCallback callback, object state)
        {
            Run(() => callback(state));
        }

        public override SynchronizationContext CreateCopy()
        {
            // The same context is returned, whereas the base class gives a new plain
            // SynchronizationContext, so copies still post to the main thread.
            return this;
        }

        // Runs the action on the main thread and waits for it, passing on what it throws.
        public void Run(Action action)
        {
            if (IsCurrent)
            {
                action();
                return;
            }
            TaskCompletionSource<bool> objDone = new TaskCompletionSource<bool>();
            lstQueue.Add(() =>
            {
                try
                {
                    action();
                    objDone.SetResult(true);
                }
                catch (Exception ex)
                {
                    objDone.SetException(ex);
                }
            });
            objDone.Task.GetAwaiter().GetResult();
        }

        private void Loop()
        {
            SetSynchronizationContext(this);
            foreach (Action action in lstQueue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    // The loop writes the exception out and goes on, whereas on Android an
                    // exception left unhandled on the main thread ends the app.
                    Console.Error.WriteLine("Unhandled on the main thread: " + ex);
                }
            }
        }
    }

    // Drives animations such as FadeTo and ProgressTo on the main thread, about sixty times a second.
    internal sealed class HeadlessTicker : Ticker
    {
        private readonly MainThread objMainThread;
        private Timer objTimer;

        public HeadlessTicker(MainThread objMainThread)
        {
            this.objMainThread = objMainThread;
        }

        protected override void EnableTimer()
        {
            objTimer = new Timer(state => objMainThread.Post(s => SendSignals(), null), null, 0, 16);
        }

        protected override void DisableTimer()
        {
            objTimer?.Dispose();
            objTimer = null;
        }
    }

    internal sealed class HeadlessPlatformServices : IPlatformServices
    {
        private static readonly HttpClient objHttpClient = new HttpClient();
        private readonly MainThread objMainThread;

        public HeadlessPlatformServices(MainThread objMainThread)
        {
            this.objMainThread = objMainThread;
        }

        public bool IsInvokeRequired => !objMainThread.IsCurrent;

        public string RuntimePlatform => Device.Android;

        /// <summary>
        /// Always light, whereas Android reports the device's dark or light setting.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action)
        {
            objMainThread.Post(state => action(), null);
        }

        public Ticker CreateTicker()
        {
            return new HeadlessTicker(objMainThread);
        }

        public Assembly[] GetAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies();
        }

        public string GetHash(string input)
        {
            return GetMD5Hash(input);
        }

        public string GetMD5Hash(string input)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
        }

        // Android's text sizes in device-independent units.
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Header: return 14;
                case NamedSize.Caption: return 12;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name)
        {
            return Color.Default;
        }

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            return objHttpClient.GetStreamAsync(uri, cancellationToken);
        }

        public IIsolatedStorageFile GetUserStoreForApplication()
        {
            return new UserStore();
        }

        public void OpenUriAction(Uri uri)
        {
            Xamarin.Essentials.Launcher.OpenAsync(uri.ToString());
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer objTimer = null;
            objTimer = new Timer(state => objMainThread.Post(s =>
            {
                if (!callback())
                {
                    objTimer.Dispose();
                }
            }, null), null, interval, interval);
        }

        public void QuitApplication()
        {
        }

        // With no renderer to measure, every view asks for a fixed small size.
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            return new SizeRequest(new Size(40, 20));
        }
    }

    // The app's own storage, where Xamarin.Forms caches downloaded images: a folder under the temp folder.
    internal sealed class UserStore : IIsolatedStorageFile
    {
        private static readonly string strRoot = Path.Combine(Path.GetTempPath(), "tordenia-store");

        private static string Full(string strPath)
        {
            return Path.Combine(strRoot, strPath);
        }

        public Task CreateDirectoryAsync(string path)
        {
            Directory.CreateDirectory(Full(path));
            return Task.CompletedTask;
        }

        public Task<bool> GetDirectoryExistsAsync(string path)
        {
            return Task.FromResult(Directory.Exists(Full(path)));
        }

        public Task<bool> GetFileExistsAsync(string path)
        {
            return Task.FromResult(File.Exists(Full(path)));
        }

        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path)
        {
            return Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));
        }

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access)
        {
            return OpenFileAsync(path, mode, access, FileShare.Read);
        }

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
        {
            return Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
        }
    }

    // A phone screen in portrait, at Android's medium density.
    internal sealed class HeadlessDeviceInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(360, 640);
        public override Size ScaledScreenSize => new Size(360, 640);
        public override double ScalingFactor => 1;
    }

    internal sealed class SystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            // An empty dictionary, so Device.Styles such as BodyStyle find nothing here, whereas
            // Android fills them from its text appearances.
            return new ResourceDictionary();
        }
    }
}
