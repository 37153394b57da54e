// Stand-in for the device's permission prompts (Plugin.Permissions), which no registry here serves.
// The status type is Xamarin.Essentials.PermissionStatus, as the map pages import both namespaces.
// The device grants a request and remembers the grant.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;
using Xamarin.Essentials;

namespace Plugin.Permissions.Abstractions
{
    public enum Permission
    {
        Unknown,
        LocationWhenInUse
    }
}

namespace Plugin.Permissions
{
    public class LocationWhenInUsePermission
    {
    }

    public class PermissionsImplementation
    {
        private readonly HashSet<Type> lstGranted = new HashSet<Type>();

        public Task<PermissionStatus> CheckPermissionStatusAsync<T>()
        {
            return Task.FromResult(lstGranted.Contains(typeof(T)) ? PermissionStatus.Granted : PermissionStatus.Unknown);
        }

        public Task<bool> ShouldShowRequestPermissionRationaleAsync(Permission permission)
        {
            return Task.FromResult(false);
        }

        public Task<PermissionStatus> RequestPermissionAsync<T>()
        {
            lstGranted.Add(typeof(T));
            return Task.FromResult(PermissionStatus.Granted);
        }
    }

    public static class CrossPermissions
    {
        public static PermissionsImplementation Current { get; } = new PermissionsImplementation();
    }
}
