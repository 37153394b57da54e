/*
 * Shows a list of countries fetched from the server as comma-separated lines and opens a tabbed
 * locations page for the one chosen. When the page appears it subscribes to connectivity changes,
 * updates the offline notice and starts an asynchronous POST. The POST's completion handler
 * rebuilds the Countries collection bound to the list view. A connectivity change rechecks the
 * notice and refetches only while the list is empty. While online, a purchase check decides
 * whether the advert banner is shown, and the banner's content and tap target come from the shared
 * MainPage.objAdvert state.
 */
namespace TordeNia
{
    using TordeNia.Models;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Net;
    using Xamarin.Essentials;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CountryPage : ContentPage
    {
        /// <summary>
        /// Bound as the list view's ItemsSource, so clearing or adding here updates the list on
        /// screen; only the upload completion handler fills it.
        /// </summary>
        public ObservableCollection<Country> Countries { get; } = new ObservableCollection<Country>();

        public CountryPage()
        {
            InitializeComponent();
            // Must follow InitializeComponent, which creates lstvCountries from the XAML.
            lstvCountries.ItemsSource = Countries;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Paired with the removal in OnDisappearing so the handler is attached only while the
            // page is visible; without that removal each return to the page would add another
            // subscription.
            Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;

            // Initial check of the connection
            CheckConnection();

            // Find list of countries
            RefreshCountryList();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // OnAppearing adds the handler again when the page comes back.
            Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;
        }

        private void RefreshCountryList()
        {
            // A new client per request; the completion handler disposes it through its sender
            // argument.
            WebClient client = new WebClient();

            Uri uri = new Uri(App.pstrServerUrl + "/app/list-countries.php");
            // UploadValuesAsync sends these pairs as form-encoded fields in a POST body.
            System.Collections.Specialized.NameValueCollection postData = new System.Collections.Specialized.NameValueCollection
            {
                { "GETVariableName1", "value1" },
                { "GETVariableName2", "value2" }
            };

            // Attached before the request starts so the completion cannot be missed.
            client.UploadValuesCompleted += new UploadValuesCompletedEventHandler(Client_UploadValuesCompleted);
            client.UploadValuesAsync(uri, postData);
        }       

        private void Client_UploadValuesCompleted(object sender, UploadValuesCompletedEventArgs e)
        {
            // The request is over, so its WebClient is released.
            ((WebClient)sender).Dispose();
            // This is the result from the PHP file the App calls
            try
            {
                // Reading e.Result throws if the request failed or was cancelled, which sends
                // control to the catch; GetBaseException there unwraps it to the underlying error
                // message.
                string result = System.Text.Encoding.UTF8.GetString(e.Result);

                // Cleared only after a successful read, so a failed request keeps the previous
                // list; a bad record partway through leaves the records added before it.
                Countries.Clear();

                // Example: "1,A,1,2,3,4\r\n2,B,5,6,7,8\r\n" splits into three entries, the last
                // empty, which the loop skips. A response without any "\r\n" gives a single entry,
                // so no country is added.
                List<string> strCountries = result.Split(new string[] { "\r\n" }, StringSplitOptions.None).ToList();

                // Iterate the list of countries, skipping the final line
                for (int intCountStart = 0; intCountStart < (strCountries.Count()) - 1; intCountStart++)
                {
                    var strLine = strCountries[intCountStart];
                    // Each line needs at least six comma-separated fields with an integer first;
                    // too few fields or a non-integer id throws and is caught below. A comma
                    // inside a name shifts every later field.
                    int newId = int.Parse(strLine.Split(",")[0]);
                    string newName = strLine.Split(",")[1];
                    string newCentreLat = strLine.Split(",")[2];
                    string newCentreLon = strLine.Split(",")[3];
                    string newSpanLat = strLine.Split(",")[4];
                    string newSpanLon = strLine.Split(",")[5];

                    Countries.Add(
                        new Country
                        {
                            Id = newId,
                            Name = newName,
                            CentreLat = newCentreLat,
                            CentreLon =  newCentreLon,
                            SpanLat = newSpanLat,
                            SpanLon = newSpanLon
                        });
                }
            }
            catch (Exception ex)
            {
                // A failed request or an unreadable record is shown in an alert while online;
                // offline, the offline notice already shows it.
                if (MainPage.objNetConnection.CheckNetConnection())
                {
                    DisplayAlert("Error", ex.GetBaseException().Message, "OK");
                }
            }
        }

        private void LstvCountry_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Selected an option in the countries listview

            // Check connection
            if (MainPage.objNetConnection.CheckNetConnection())
            {
                // Read from the list view's SelectedItem rather than from the event arguments.
                Country objCountry = lstvCountries.SelectedItem as Country;
                Navigation.PushAsync(new CountryLocationsTabHolderPage(objCountry));
            }
        }

        private void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            CheckConnection();

            // Refetches only when nothing is loaded, for example after a request that failed
            // offline, so regaining the connection fills the list without reloading one already
            // shown.
            if (Countries.Count < 1)
            {
                RefreshCountryList();
            }
        }

        private void CheckConnection()
        {
            // Check whether we are currently offline
            if (MainPage.objNetConnection.CheckNetConnection())
            {
                // Fades the offline notice out over 250 ms; ads are considered only on this online
                // branch.
                lblConnection.FadeTo(0, 250).ContinueWith(result => { });

                // Check whether to show the ads
                ShowAdsCheck();
            }
            else
            {
                lblConnection.FadeTo(1, 250).ContinueWith(result => { });
            }
        }

        private void BannerAd_Tapped(object sender, EventArgs e)
        {
            // Check connection
            if (MainPage.objNetConnection.CheckNetConnection())
            {
                // An empty link makes the tap do nothing. The ordinal "http" test sends an
                // "HTTP..." link to the purchase page rather than the browser.
                if (MainPage.objAdvert.Link != "")
                {
                    if (MainPage.objAdvert.Link.StartsWith("http", StringComparison.Ordinal))
                    {
                        // Open the web address
                        _ = Launcher.OpenAsync(MainPage.objAdvert.Link);
                    }
                    else
                    {
                        // Open the page
                        Navigation.PushAsync(new PurchaseFullVersionPage());
                    }
                }
            }
        }

        private async void ShowAdsCheck()
        {
            // Saves the purchase result in the shared MainPage.blnFullVersion field as well as
            // using it here.
            MainPage.blnFullVersion = await MainPage.objAdvert.WasItemPurchased("full_version");

            if (MainPage.blnFullVersion == true)
            {
                ShowAds(false);
            }
            else
            {
                ShowAds(true);
            }
        }

        private async void ShowAds(bool show)
        {
            if (show == true)
            {
                await MainPage.objAdvert.GetProductPrice();
                
                // Connection is checked again after the awaited price lookup; the banner is made
                // visible only after UpdateBanner has filled its content.
                if (MainPage.objNetConnection.CheckNetConnection() == true)
                {
                    // Get advert banner content and show it
                    await UpdateBanner();
                    BannerAd.IsVisible = true;
                }
            }
            else
            {
                // Set visibility of banner advert to false
                BannerAd.IsVisible = false;
            }
        }

        /// <summary>
        /// Each part is cleared and hidden when its advert value is empty, so nothing from a
        /// previous advert stays on screen; the background colour comes from a hex string in the
        /// advert details.
        /// </summary>
        private async System.Threading.Tasks.Task UpdateBanner()
        {
            // Get banner advert HTML details
            await MainPage.objAdvert.GetAdDetails();

            // If header present, show and update
            if (MainPage.objAdvert.Header != "")
            {
                LblHeader.Text = MainPage.objAdvert.Header;
                LblHeader.IsVisible = true;
            }
            else
            {
                LblHeader.Text = "";
                LblHeader.IsVisible = false;
            }

            // If header image present, show and update
            if (MainPage.objAdvert.ImageHeaderPath != "")
            {
                ImgHeader.Source = MainPage.objAdvert.ImageHeaderPath;
                ImgHeader.IsVisible = true;
            }
            else
            {
                ImgHeader.Source = "";
                ImgHeader.IsVisible = false;
            }

            // If main text present, show and update
            if (MainPage.objAdvert.MainText != "")
            {
                LblMainText.Text = MainPage.objAdvert.MainText;
                LblMainText.IsVisible = true;
            }
            else
            {
                LblMainText.Text = "";
                LblMainText.IsVisible = false;
            }

            // Update banner background colour
            BannerAd.BackgroundColor = Color.FromHex(MainPage.objAdvert.BackgroundColour);
        }
    }
}
