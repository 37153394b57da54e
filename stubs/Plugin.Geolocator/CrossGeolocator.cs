// Stand-in for the device's location listener (Plugin.Geolocator), which no registry here serves: the
// map pages start and stop listening; the headless device has no position to report.
using System;
using System.Threading.Tasks;
using Plugin.Geolocator.Abstractions;

namespace Plugin.Geolocator.Abstractions
{
    public class ListenerSettings
    {
    }
}

namespace Plugin.Geolocator
{
    public class GeolocatorImplementation
    {
        public Task<bool> StartListeningAsync(TimeSpan minimumTime, double dblMinimumDistance, bool blnIncludeHeading = false, ListenerSettings objListenerSettings = null)
        {
            return Task.FromResult(true);
        }

        public Task<bool> StopListeningAsync()
        {
            return Task.FromResult(true);
        }
    }

    public static class CrossGeolocator
    {
        public static GeolocatorImplementation Current { get; } = new GeolocatorImplementation();
    }
}
