using TordeNia.Models;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using SQLite;
using System;
using System.Globalization;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Xaml;

namespace TordeNia
{
   /* Purpose:	    A map of all bond locations for a selected country.
    * Assumptions:  None.
    * Effects:      When this page is called:
    *               1. A map is displayed showing the locations of all bond locations for the selected country.
    *               2. A label informs the user if a map cannot be shown for the selected country.
    *               3. A warning is displayed when the user has no internet connection.
    * Anomalies:    None known.
    */

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CountryMapPage : ContentPage
    {
        private bool hasLocationPermission = false; // Whether the user's location can be viewed.

        /* Purpose:	    Construct a page to view all locations for a given country.
        * Assumptions:  None.
        * Effects:      None.
        */
        public CountryMapPage()
        {
            InitializeComponent();
            
            // Find what location permissions are allowed.
            if (CountryLocationsTabHolderPage.locations.Count > 0)
            {
                // Permissions are only requested when there is something to show, so an empty
                // country never prompts the user.
                GetPermissions();
            }
        }

        /* Purpose:	    Request the permission to access the user's location.
         * Assumptions:	None.
         * Effects:     The user is prompted to allow access to their location.
         */
        private async void GetPermissions()
        {    
            // Every step, including GetLocations, runs inside this try so the catch can report any
            // failure.
            try
            {
                // Check the status of location permissions.
                var status = await Plugin.Permissions.CrossPermissions.Current
                    .CheckPermissionStatusAsync<LocationWhenInUsePermission>();

                // The rationale alert and the request happen only when permission is not yet
                // granted, so a user who has already allowed access is never prompted.
                if (status != PermissionStatus.Granted)
                {
                    // The explanation is shown only when the platform reports that one should be
                    // given, which is usually after an earlier refusal.
                    if(await Plugin.Permissions.CrossPermissions.Current
                        .ShouldShowRequestPermissionRationaleAsync(Plugin.Permissions.Abstractions.Permission.LocationWhenInUse))
                    {
                        await DisplayAlert("Location Required", "Permission to access your location is " +
                            "required to use the location features", "OK");
                    }

                    // Request that the user lets the app use location services.
                    var userResponse = await Plugin.Permissions.CrossPermissions.Current
                        .RequestPermissionAsync<LocationWhenInUsePermission>();

                    // When they allow location, update the status.
                    if (userResponse == PermissionStatus.Granted)
                    {
                        // Any response other than Granted leaves the original status, so the check
                        // below fails and nothing is shown.
                        status = userResponse;
                    }
                }

                // The map and pins are shown only once permission is granted, so a user who
                // refuses location sees no pins.
                if (status == PermissionStatus.Granted)
                {
                    // If they have allowed location permissions, then assume they have location available in the app.
                    countryLocationsMap.IsShowingUser = true;
                    // OnAppearing reads this flag to decide whether to start listening for the
                    // user's position.
                    hasLocationPermission = true;
                    // Show the current locations on a map.
                    GetLocations();
                }
            }
            catch(Exception ex)
            {
                // GetPermissions is async void, so this catch is the only place its failures can
                // be reported; without it they would go unobserved.
                await DisplayAlert("Error", ex.Message, "OK");
            }
        }

        /* Purpose:	    Display the locations on a map.
        * Assumptions:  None.
        * Effects:      If there are locations to view locations can be displayed on a map.
        */
        private void GetLocations()
        {     
            // If the selected country could not be positioned on the map at a suitable zoom level,
            // All that can be displayed is a label informing the user that a map is currently unavailable.
            if (CountryLocationsTabHolderPage.objSelectedCountry.CentreLat == null ||
                CountryLocationsTabHolderPage.objSelectedCountry.CentreLat == "NULL" ||
                CountryLocationsTabHolderPage.objSelectedCountry.CentreLat == "")
            {
                // A missing centre is stored as null, an empty string or the literal text "NULL";
                // any of these means the country cannot be placed, so the map is hidden in favour
                // of the notice.
                countryLocationsMap.IsVisible = false;
                lblErrorMessages.IsVisible = true;
            }
            else
            {
                // Both visibilities are set on every call because the same page instance can
                // switch between a country with a map and one without.
                countryLocationsMap.IsVisible = true;
                lblErrorMessages.IsVisible = false;
                MoveMap();
            }
        }

        /* Purpose:	    Show the locations on a map when this page is loaded.
         * Assumptions:	None.
         * Effects:     The locations for the selected country are shown on a map.
         */
        override protected async void OnAppearing()
        {
            // load the method from the base class
            base.OnAppearing();

            // Check if the network connection has changed.
            Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;
            // Check if the network connection is active.
            CheckConnection();

            // If allowed to show the user's location on the map, listen for changes to their location.
            if (hasLocationPermission)
            {
                // Reports at most every 100 metres with no minimum time between updates, so the
                // user's dot on the map follows their movement.
                await CrossGeolocator.Current.StartListeningAsync(TimeSpan.Zero, 100, false, null);
            }

            // When the list is empty, the CurrentBondLocation table is created if missing and
            // read, but the rows are not used, so the list stays empty.
            if (CountryLocationsTabHolderPage.locations.Count < 1)
            {
                // The second argument stores DateTime values as ticks.
                using (SQLiteConnection db = new SQLiteConnection(App.pstrDBFilePath, true))
                {
                    db.CreateTable<TordeNia.Models.CurrentBondLocation>();
                    var queryLocations = db.Query<TordeNia.Models.CurrentBondLocation>("SELECT * from CurrentBondLocation;");
                    foreach (TordeNia.Models.CurrentBondLocation item in queryLocations)
                    {

                    }
                }
            }

            // Display the locations on a map.
            GetLocations();
        }

        /* Purpose:	    Stop listening to the user's change in location when this page is unloaded.
         * Assumptions:	None.
         * Effects:     The map no longer listens to the users location.
         */
        override protected void OnDisappearing()
        {
            // Load the method from the base class.
            base.OnDisappearing();
            // Stop checking for network connection changes while the page is hidden.
            Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;
            // Stop showing the user's location on the map.
            CrossGeolocator.Current.StopListeningAsync();
        }

        /* Purpose:	    Move the map area to the area of where all locations for the selected country can be shown.
         * Assumptions:	None.
         * Effects:     The map can view locations for the country.
         */
        private void MoveMap()
        {
            // Pins are cleared first because MoveMap runs again every time the page appears;
            // without this each visit would add a second copy of every pin and another tap
            // handler.
            countryLocationsMap.Pins.Clear();

            // Add each location to the map.
            foreach (BondLocation objBondLocation in CountryLocationsTabHolderPage.locations)
            {
                // Get the latitute and longditude of each bond location, written with a dot
                // whatever the device's language.
                var position = new Position(Convert.ToDouble(objBondLocation.Latitude, CultureInfo.InvariantCulture), Convert.ToDouble(objBondLocation.Longditude, CultureInfo.InvariantCulture));
                // Create a pin for this bond location.
                Pin pin = new Pin
                {
                    Position = position,
                    Label = objBondLocation.Title,
                    Address = objBondLocation.CityCountry
                };

                // When a pin is pressed, open the specific details of that location.
                pin.InfoWindowClicked += async (s, args) =>
                {
                    // The info window is hidden before navigating so it is already closed when the
                    // user comes back to the map.
                    args.HideInfoWindow = true;

                    // Details are opened only while a connection exists; when offline, the tap
                    // closes the window and nothing else happens.
                    if (MainPage.objNetConnection.CheckNetConnection() == true)
                    {
                        // The lambda captures this loop's location, so each pin opens the details
                        // of its own location.
                        await Navigation.PushAsync(new LocationDetailsTabHolderPage(objBondLocation));
                    }
                };

                // Store the pin ready for when the tab is switched.
                countryLocationsMap.Pins.Add(pin);
            }

            // Move the map so that the country is shown in the area of the map.
            var mapSpan = new MapSpan(new Position(Convert.ToDouble(CountryLocationsTabHolderPage.objSelectedCountry.CentreLat, CultureInfo.InvariantCulture), Convert.ToDouble(CountryLocationsTabHolderPage.objSelectedCountry.CentreLon, CultureInfo.InvariantCulture)),
                Convert.ToDouble(CountryLocationsTabHolderPage.objSelectedCountry.SpanLat, CultureInfo.InvariantCulture), Convert.ToDouble(CountryLocationsTabHolderPage.objSelectedCountry.SpanLon, CultureInfo.InvariantCulture));
            // The centre and spans come from the selected country's stored text values, so a
            // country with a usable centre but an empty span would fail to convert here.
            countryLocationsMap.MoveToRegion(mapSpan);
        }

        /* Purpose:	    Display an appropriate message depending on the network connection.
        * Assumptions:  None.
        * Effects:      If the network connection is available no error is displayed.
        *               If the network connection is lost, an error is displayed on the main tab holder.
        */
        private void CheckConnection()
        {
            // Update the notificaiton of connection issues.
            if (MainPage.objNetConnection.CheckNetConnection() == true)
            {
                // The label starts at Opacity 0 in the page markup, so it stays hidden until a
                // check finds the device offline.
                lblConnection.FadeTo(0, 250).ContinueWith(result =>
                {
                });
            }
            else
            {
                // The same 250 ms fade is used in both directions.
                lblConnection.FadeTo(1, 250).ContinueWith(result =>
                {
                });
            }
        }

        /* Purpose:	    Update when a connection was lost or regained.
        * Assumptions:  None.
        * Effects:      If the connection state has changed, these changes are applied to the page.
        */
        private void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            // This may run off the UI thread.
            CheckConnection();
        }
    }
}
