/*
 * Shows one selected location on a map, drawn from the shared
 * LocationDetailsTabHolderPage.objBondLocation, as a pin and a zoomed region, or shows an error
 * label when it has no latitude. The constructor starts a location-permission check; when
 * permission is granted, the user's position dot is turned on and a flag is set that OnAppearing
 * reads to start position updates. On each appearance the page subscribes to connectivity changes,
 * fades a connection label, fills an empty shared location from the CurrentBondLocation table and
 * redraws the map. OnDisappearing unsubscribes and stops the updates.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Plugin.Geolocator;

using Xamarin.Forms.Maps;
using SQLite;

namespace TordeNia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LocationMapPage : ContentPage
    {
        #region Instance Variables

        /// <summary>
        /// Set only in GetPermissions after permission is granted; OnAppearing reads it to decide
        /// whether to start listening for position updates.
        /// </summary>
        bool hasLocationPermission;
        #endregion

        #region Constructor

        public LocationMapPage()
        {
            InitializeComponent();
            // GetPermissions is async void and not awaited, so the constructor returns before the
            // check ends and the flag may still be false during the first OnAppearing.
            GetPermissions();
        }

        #endregion

        #region Get Permissions

        /// <summary>
        /// Method for getting permissions.
        /// </summary>
        private async void GetPermissions()
        {
            // Any exception from the permission calls or the map update ends up in a single error
            // alert instead of leaving the async void method.
            try
            {
                PermissionStatus status =
                    await CrossPermissions.Current.CheckPermissionStatusAsync<LocationWhenInUsePermission>();

                if (status != PermissionStatus.Granted)
                {
                    // The explanation alert appears only when the platform reports that a
                    // rationale should be shown, and the request follows either way.
                    if (await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(
                        Permission.LocationWhenInUse))
                    {
                        await DisplayAlert("Location Required",
                            "Permission to access your location is required to use the location features", "OK");
                    }
                    // Only a granted answer replaces status, so a denied reply keeps the earlier
                    // status and the block below is skipped.
                    PermissionStatus userResponse = await CrossPermissions.Current.RequestPermissionAsync<LocationWhenInUsePermission>();
                    if (userResponse == PermissionStatus.Granted)
                    {
                        status = userResponse;
                    }
                }

                if (status == PermissionStatus.Granted)
                {
                    locationsMap.IsShowingUser = true;
                    hasLocationPermission = true;
                    GetLocation();
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", ex.Message, "OK");
            }
        }
        #endregion

        #region Event Handlers

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;
            this.CheckConnection();
            if (hasLocationPermission)
            {
                // Uses TimeSpan.Zero as the minimum time between updates and 100 as the minimum
                // distance.
                await CrossGeolocator.Current.StartListeningAsync(TimeSpan.Zero, 100);
            }

            // The stored row is read only when nothing is loaded yet, meaning an empty CityCountry
            // and an Id of 0.
            if (String.IsNullOrEmpty(LocationDetailsTabHolderPage.objBondLocation.CityCountry) && LocationDetailsTabHolderPage.objBondLocation.Id == 0)
            {
                using var db = new SQLiteConnection(App.pstrDBFilePath);
                // Creates the table if it does not exist, so the query cannot fail on a new
                // database file.
                db.CreateTable<Models.CurrentBondLocation>();
                var currentLocationQuery = db.Query<Models.CurrentBondLocation>("SELECT * from CurrentBondLocation WHERE CurrentBondLocationPK = 1;");

                // With no matching row the shared object is left as it was; if several rows
                // matched, the last one would win.
                foreach (var location in currentLocationQuery)
                {
                    LocationDetailsTabHolderPage.objBondLocation.Id = location.Id;
                    LocationDetailsTabHolderPage.objBondLocation.Title = location.Title;
                    LocationDetailsTabHolderPage.objBondLocation.Description = location.Description;
                    LocationDetailsTabHolderPage.objBondLocation.MainImage = location.MainImage;
                    LocationDetailsTabHolderPage.objBondLocation.CityCountry = location.CityCountry;
                    LocationDetailsTabHolderPage.objBondLocation.Films = location.Films;
                    LocationDetailsTabHolderPage.objBondLocation.Latitude = location.Latitude;
                    LocationDetailsTabHolderPage.objBondLocation.Longditude = location.Longditude;
                }
            }
            // Runs on every appearance, so the map follows a location picked elsewhere since the
            // last visit.
            GetLocation();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // OnAppearing adds the handler again when the page comes back.
            Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;
            // The returned task is not awaited, and the call is made even when listening was never
            // started.
            CrossGeolocator.Current.StopListeningAsync();
        }
        #endregion

        #region Methods

        /// <summary>
        /// Shows the map for the selected location, or an error message when the location has no coordinates.
        /// </summary>
        private void GetLocation()
        {
            // When the shared object is null, the map and the error label are left unchanged.
            if (LocationDetailsTabHolderPage.objBondLocation != null)
            {
                // Latitude is held as a string, and both null and the literal text NULL mean there
                // are no coordinates; Longditude is not checked.
                if (LocationDetailsTabHolderPage.objBondLocation.Latitude == null || LocationDetailsTabHolderPage.objBondLocation.Latitude == "NULL")
                {
                    locationsMap.IsVisible = false;
                    lblErrorMessages.IsVisible = true;
                    return;
                }
                else
                {
                    locationsMap.IsVisible = true;
                    lblErrorMessages.IsVisible = false;
                    MoveMap();
                }
            }
        }

        /// <summary>
        /// Calculates map position and zooms in for selected location.
        /// </summary>
        private void MoveMap()
        {
            // The coordinates are written with a dot, whatever the device's language.
            Position position = new Position(Convert.ToDouble(LocationDetailsTabHolderPage.objBondLocation.Latitude, CultureInfo.InvariantCulture), Convert.ToDouble(LocationDetailsTabHolderPage.objBondLocation.Longditude, CultureInfo.InvariantCulture));
            Pin pin = new Pin
            {
                Position = position,
                Label = LocationDetailsTabHolderPage.objBondLocation.Title,
                Address = LocationDetailsTabHolderPage.objBondLocation.CityCountry
            };
            // 5/160 gives a span of 0.03125 degrees in both latitude and longitude around the pin.
            MapSpan mapSpan = new MapSpan(position, 5 / 160d, 5 / 160d);
            // MoveMap runs on every appearance, so the earlier pin is removed first.
            locationsMap.Pins.Clear();
            locationsMap.Pins.Add(pin);
            locationsMap.MoveToRegion(mapSpan);
        }

        /// <summary>
        /// Checks the connection and asigns the textview feedback.
        /// </summary>
        private void CheckConnection()
        {
            // The label is faded out over 250 ms when connected and faded in when not; the
            // continuations are empty and only discard the fade results.
            if (MainPage.objNetConnection.CheckNetConnection())
            {
                lblConnection.FadeTo(0, 250).ContinueWith(result =>
                {
                });
            }
            else
            {
                lblConnection.FadeTo(1, 250).ContinueWith(result =>
                {
                });
            }
        }

        /// <summary>
        /// This method is fired when the internet connection changes. It is listened to while the
        /// page is shown.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            // Runs each time connectivity changes while the handler is attached between
            // OnAppearing and OnDisappearing.
            CheckConnection();
        }
        #endregion
    }
}
