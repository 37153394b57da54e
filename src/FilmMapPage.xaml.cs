using TordeNia.Models;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using SQLite;
using System;
using System.Globalization;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Xaml;

namespace TordeNia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FilmMapPage : ContentPage
    {
        /// <summary>
        /// Stays false until GetPermissions sees a grant, so OnAppearing starts listening only once
        /// permission is already held.
        /// </summary>
        bool hasLocationPermission;
        /// <summary>
        /// Constructor for the Film Map Page.
        /// If the current film has locations to display, then permission to access the devices location is requested
        /// </summary>
        public FilmMapPage()
        {
            // This must run before GetPermissions, because that method touches filmLocationsMap
            // and the labels created here.
            InitializeComponent();

            // Get the location of this device and adjust the map location accordingly
            if (FilmLocationsTabHolderPage.locations.Count > 0)
                GetPermissions();
        }


        /// <summary>
        /// Requests permission to access the Location of the device
        /// </summary>
        async void GetPermissions()
        {
            try
            {
                // status is replaced only by a granted result, so a denied request leaves the
                // original status and skips the map setup.
                var status = await CrossPermissions.Current.CheckPermissionStatusAsync<LocationWhenInUsePermission>();
                if (status != PermissionStatus.Granted)
                {
                    // The explanation is awaited before the system prompt so the user reads it
                    // first.
                    if (await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Permission.LocationWhenInUse))
                    {
                        await DisplayAlert("Location Required", "Permission to access your location is required to use the location features", "OK");
                    }

                    var userResponse = await CrossPermissions.Current.RequestPermissionAsync<LocationWhenInUsePermission>();
                    if (userResponse == PermissionStatus.Granted)
                        status = userResponse;
                }

                //If permission is granted, then get locations
                if (status == PermissionStatus.Granted)
                {
                    filmLocationsMap.IsShowingUser = true;
                    hasLocationPermission = true;
                    GetLocations();
                }

            }
            catch (Exception ex)
            {
                // This is an async void method, so any exception has to be caught here; otherwise
                // it would escape to the synchronisation context instead of reaching a caller.
                await DisplayAlert("Error", ex.Message, "OK");
            }
        }

        /// <summary>
        /// Displays a map with the current locations. 
        /// </summary>
        void GetLocations()
        {
            // If the current film has no map information, hide the map and 
            // show an error message to the user
            if(FilmLocationsTabHolderPage.objSelectedFilm.CentreLat == null ||
                (FilmLocationsTabHolderPage.objSelectedFilm.CentreLat == "NULL") ||
                (FilmLocationsTabHolderPage.objSelectedFilm.CentreLat == ""))
            {
                // The map and the error label are always set as opposites, so exactly one of them
                // is shown.
                filmLocationsMap.IsVisible = false;
                lblErrorMessages.IsVisible = true;
            }
            else
            {
                filmLocationsMap.IsVisible = true;
                lblErrorMessages.IsVisible = false;
                MoveMap();
            }
        }


        /// <summary>
        /// Subscribes to the connectivity changed handler
        /// 
        /// Starts listening to the devices location, if permission is granted.
        /// 
        /// If there are no current locations for this film, then a call is made to the db to retrieve locations
        /// If there are current locations, then a call is made to get locations
        /// </summary>
        protected async override void OnAppearing()
        {
            base.OnAppearing();

            // Subscribe to the connectivity changed handler
            Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;
            // ConnectivityChanged fires only on changes, so the label is set once here to match
            // the current state.
            CheckConnection();

            // Listen to the devices location, if permission is granted
            if (hasLocationPermission)
            {
                // TimeSpan.Zero sets no minimum interval; updates arrive after each move of 100
                // metres.
                await CrossGeolocator.Current.StartListeningAsync(TimeSpan.Zero, 100);
            }

            // If this film has no locations
            if (FilmLocationsTabHolderPage.locations.Count < 1)
            {
                // The using block disposes the connection even if the query throws.
                using (SQLiteConnection conn = new SQLiteConnection(App.pstrDBFilePath))
                {
                    // CreateTable creates the table only if it is missing, so the query below
                    // cannot fail on a fresh database.
                    conn.CreateTable<CurrentBondLocation>();

                    var queryLocations = conn.Query<CurrentBondLocation>("SELECT * from CurrentBondLocation;");
                    foreach (var item in queryLocations)
                    {
                    }
                }
            }

            // This runs on every appearance, so pins are rebuilt and the map is recentred each
            // time the tab is shown.
            GetLocations();
        }


        /// <summary>
        /// Stops listening to the devices locations
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // The handler must be removed here because OnAppearing adds it again on each
            // appearance, and it would otherwise fire several times.
            Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;
            CrossGeolocator.Current.StopListeningAsync();
        }

        /// <summary>
        /// 1. Clears any pins from the map
        /// 
        /// For each location returned from the db, a new Pin is created & the properties are set from the values returned from the db.
        /// An InfoWindowClicked event is attached to each pin and when clicked, navgiates to the Details Tab Holder Page.
        /// Each pin is then added to the collection of pins for the map
        /// 
        /// 2. Centres the map to the Centre Latitude & Centre Longitude defined in the Film Table by SpanLat SpanLon as provided in the database
        /// </summary>
        void MoveMap()
        {
            // Clear the map
            filmLocationsMap.Pins.Clear();

            // Map the locations on the map and add pin for each location; the server writes the
            // coordinates with a dot, whatever the device's language
            foreach (BondLocation objBondLocation in FilmLocationsTabHolderPage.locations)
            {
                Position position = new Position(Convert.ToDouble(objBondLocation.Latitude, CultureInfo.InvariantCulture), Convert.ToDouble(objBondLocation.Longditude, CultureInfo.InvariantCulture));

                Pin pin = new Pin()
                {
                    Position = position,
                    Label = objBondLocation.Title,
                    Address = objBondLocation.CityCountry,
                };

                // foreach gives each iteration its own objBondLocation, so each handler opens the
                // details for its own pin.
                pin.InfoWindowClicked += async (s, args) =>
                {
                    // The info window is closed on every tap, even when no navigation follows.
                    args.HideInfoWindow = true;

                    // The details page is pushed only when online; offline, the tap just closes
                    // the window.
                    if (MainPage.objNetConnection.CheckNetConnection())
                        await Navigation.PushAsync(new LocationDetailsTabHolderPage(objBondLocation));
                };

                filmLocationsMap.Pins.Add(pin);
            }

            // Move to the correct region
            var mapSpan = new MapSpan(new Position(Convert.ToDouble(FilmLocationsTabHolderPage.objSelectedFilm.CentreLat, CultureInfo.InvariantCulture), Convert.ToDouble(FilmLocationsTabHolderPage.objSelectedFilm.CentreLon, CultureInfo.InvariantCulture)),
                                    Convert.ToDouble(FilmLocationsTabHolderPage.objSelectedFilm.SpanLat, CultureInfo.InvariantCulture),
                                    Convert.ToDouble(FilmLocationsTabHolderPage.objSelectedFilm.SpanLon, CultureInfo.InvariantCulture));

            // The spans are in degrees of the whole visible area. For example, a centre of 51.5,
            // -0.12 with spans of 0.2 shows roughly 51.4 to 51.6 latitude.
            filmLocationsMap.MoveToRegion(mapSpan);

        }


        /// <summary>
        /// Checks to see if a connection to the internet is established.
        /// 
        /// If a connection is established, then the label that informs the user that they are Offline is hidden (alpha=0)
        /// 
        /// If a connection is unestablished, then the label is shown to inform the user that they are Offline (alpha=1)
        /// </summary>
        void CheckConnection()
        {
            if (MainPage.objNetConnection.CheckNetConnection())
            {
                // Opacity is animated rather than IsVisible, so the label keeps its space and the
                // map does not resize when the connection changes.
                lblConnection.FadeTo(0, 250).ContinueWith((result) =>
                {
                });
            }
            else
            {
                lblConnection.FadeTo(1, 250).ContinueWith((result) =>
                {
                });
            }
        }

        /// <summary>
        /// Fires when the devices online status changes. Calls CheckConnection
        /// </summary>
        private void Connectivity_ConnectivityChanged(object sender, Xamarin.Essentials.ConnectivityChangedEventArgs e)
        {
            CheckConnection();
        }
    }
}
