// Stand-in for Xamarin.Forms.Maps, which no registry here serves: only the types and members the app's
// map pages use. There is no renderer, so a map is its pins and the region it was last moved to.
using System;
using System.Collections.Generic;

namespace Xamarin.Forms.Maps
{
    public enum MapType
    {
        Street,
        Satellite,
        Hybrid
    }

    public struct Position
    {
        public Position(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }
    }

    public class MapSpan
    {
        public MapSpan(Position center, double latitudeDegrees, double longitudeDegrees)
        {
            Center = center;
            LatitudeDegrees = latitudeDegrees;
            LongitudeDegrees = longitudeDegrees;
        }

        public Position Center { get; }
        public double LatitudeDegrees { get; }
        public double LongitudeDegrees { get; }
    }

    public class PinClickedEventArgs : EventArgs
    {
        public bool HideInfoWindow { get; set; }
    }

    public class Pin
    {
        public Position Position { get; set; }
        public string Label { get; set; }
        public string Address { get; set; }

        public event EventHandler<PinClickedEventArgs> InfoWindowClicked;

        // The host's click on the pin's info window; returns whether the window is to be hidden.
        public bool SendInfoWindowClick()
        {
            PinClickedEventArgs objArgs = new PinClickedEventArgs();
            InfoWindowClicked?.Invoke(this, objArgs);
            return objArgs.HideInfoWindow;
        }
    }

    public class Map : View
    {
        public IList<Pin> Pins { get; } = new List<Pin>();
        public bool IsShowingUser { get; set; }
        public MapType MapType { get; set; }

        // The region the map was last moved to, or null before the first move.
        public MapSpan VisibleRegion { get; private set; }

        public void MoveToRegion(MapSpan mapSpan)
        {
            VisibleRegion = mapSpan ?? throw new ArgumentNullException(nameof(mapSpan));
        }
    }
}
