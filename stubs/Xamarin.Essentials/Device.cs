// Stand-in for the device under Xamarin.Essentials: the real package's only build that loads here is a
// reference assembly, so this one, with its identity, holds just the types and members the app uses,
// each on the same type as in the real one. HeadlessDevice is the device's side: what the user (or a
// test) hands it and what it was asked to do.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum NetworkAccess
    {
        Unknown,
        None,
        Local,
        ConstrainedInternet,
        Internet
    }

    public enum PermissionStatus
    {
        Unknown,
        Denied,
        Disabled,
        Granted,
        Restricted
    }

    public class ConnectivityChangedEventArgs : EventArgs
    {
        public ConnectivityChangedEventArgs(NetworkAccess access)
        {
            NetworkAccess = access;
        }

        public NetworkAccess NetworkAccess { get; }
    }

    public static class Connectivity
    {
        public static NetworkAccess NetworkAccess => HeadlessDevice.NetworkAccess;

        public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

        internal static void OnConnectivityChanged()
        {
            ConnectivityChanged?.Invoke(null, new ConnectivityChangedEventArgs(NetworkAccess));
        }

        internal static void RemoveListeners()
        {
            ConnectivityChanged = null;
        }

        internal static int ListenerCount => ConnectivityChanged?.GetInvocationList().Length ?? 0;
    }

    public static class Launcher
    {
        public static Task OpenAsync(string uri)
        {
            HeadlessDevice.OpenedUris.Add(uri);
            return Task.CompletedTask;
        }
    }

    public abstract class ShareRequestBase
    {
        public string Title { get; set; }
    }

    public class ShareTextRequest : ShareRequestBase
    {
        public string Subject { get; set; }
        public string Text { get; set; }
    }

    public static class Share
    {
        public static Task RequestAsync(ShareTextRequest request)
        {
            HeadlessDevice.ShareRequests.Add(request);
            return Task.CompletedTask;
        }
    }

    // The device's secure storage (the platform's keystore): here the values are kept in memory for
    // as long as the device, this process, runs.
    public static class SecureStorage
    {
        private static readonly Dictionary<string, string> dctValues = new Dictionary<string, string>();

        public static Task<string> GetAsync(string strKey)
        {
            lock (dctValues)
            {
                return Task.FromResult(dctValues.TryGetValue(strKey, out string strValue) ? strValue : null);
            }
        }

        public static Task SetAsync(string strKey, string strValue)
        {
            lock (dctValues)
            {
                dctValues[strKey] = strValue;
            }
            return Task.CompletedTask;
        }

        public static bool Remove(string strKey)
        {
            lock (dctValues)
            {
                return dctValues.Remove(strKey);
            }
        }
    }

    public class FileBase
    {
        internal FileBase(string fullPath)
        {
            FullPath = fullPath;
        }

        public string FullPath { get; }
    }

    public class FileResult : FileBase
    {
        public FileResult(string fullPath) : base(fullPath)
        {
        }
    }

    public class MediaPickerOptions
    {
        public string Title { get; set; }
    }

    public static class MediaPicker
    {
        public static Task<FileResult> PickPhotoAsync(MediaPickerOptions options = null)
        {
            return Task.FromResult(HeadlessDevice.TakePhoto());
        }

        public static Task<FileResult> CapturePhotoAsync(MediaPickerOptions options = null)
        {
            return Task.FromResult(HeadlessDevice.TakePhoto());
        }
    }

    public class FeatureNotSupportedException : NotSupportedException
    {
        public FeatureNotSupportedException(string message) : base(message)
        {
        }
    }

    public class PermissionException : UnauthorizedAccessException
    {
        public PermissionException(string message) : base(message)
        {
        }
    }

    public static class HeadlessDevice
    {
        private static readonly Queue<string> lstPhotoFiles = new Queue<string>();

        public static NetworkAccess NetworkAccess { get; private set; } = NetworkAccess.Internet;

        // What the device was asked to open or share, oldest first.
        public static List<string> OpenedUris { get; } = new List<string>();
        public static List<ShareTextRequest> ShareRequests { get; } = new List<ShareTextRequest>();

        // How many handlers listen for connectivity changes.
        public static int ConnectivityListeners => Connectivity.ListenerCount;

        // Turns the device on or off line; a change raises Connectivity.ConnectivityChanged.
        public static void SetOnline(bool blnOnline)
        {
            NetworkAccess access = blnOnline ? NetworkAccess.Internet : NetworkAccess.None;
            if (access != NetworkAccess)
            {
                NetworkAccess = access;
                Connectivity.OnConnectivityChanged();
            }
        }

        // The app's process has ended: none of its pages listens for connectivity changes any more.
        public static void EndApp()
        {
            Connectivity.RemoveListeners();
        }

        // Hands the device a photo file, which the next pick or capture returns.
        public static void HandPhoto(string strFullPath)
        {
            lstPhotoFiles.Enqueue(strFullPath);
        }

        // The next photo handed in, or null (the user cancelled) when none is left.
        internal static FileResult TakePhoto()
        {
            return lstPhotoFiles.Count > 0 ? new FileResult(lstPhotoFiles.Dequeue()) : null;
        }
    }
}
