using TordeNia.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TordeNia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CountryLocationsPage : ContentPage
    {
        public CountryLocationsPage()
        {
            InitializeComponent();
            lstvCountryLocations.ItemsSource =CountryLocationsTabHolderPage.locations;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            lblCountry.Text = "Bond locations in " + CountryLocationsTabHolderPage.objSelectedCountry.Name;
            // Removing before adding keeps a single subscription when the page appears more than
            // once, so each connectivity change triggers one check and at most one reload.
            Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;
            Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;
            CheckConnection();
            // The shared list is cleared before the reload so the count check in the connectivity
            // handler sees it empty until results arrive.
            CountryLocationsTabHolderPage.locations.Clear();
            RefreshLocationList();
        }

        /// <summary>
        /// Gets a list of TordeNia from a website by country
        /// </summary>
        private void RefreshLocationList()
        {
            // The country Id goes into the query string; the posted values below are placeholders
            // the request sends alongside it.
            string url = App.pstrServerUrl + "/app/list-locations.php?requestType=country&key=" + CountryLocationsTabHolderPage.objSelectedCountry.Id;
            WebClient client = new WebClient();
            Uri uri = new Uri(url);
            System.Collections.Specialized.NameValueCollection parameters = new System.Collections.Specialized.NameValueCollection();
            parameters.Add("GETVariableName1", "value1");
            parameters.Add("GETVariableName2", "value2");
            client.UploadValuesCompleted += Client_UploadValuesCompleted;
            // Completion is raised later through the event, so results fill the bound list after
            // this method returns.
            client.UploadValuesAsync(uri, parameters);
        }

        /// <summary>
        /// Reads the TordeNia and populates the list view
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Client_UploadValuesCompleted(object sender, UploadValuesCompletedEventArgs e)
        {
            // The request is over, so its WebClient is released.
            ((WebClient)sender).Dispose();
            // Any failure, including a failed request whose Result access throws, ends the list so
            // the page shows what has been added, and the user is told.
            try
            {
                string strResult = UTF8Encoding.UTF8.GetString(e.Result);
                // Cleared again here because OnAppearing and a connectivity change can both start
                // a request, and the last response to arrive should replace the list rather than
                // append to it.
                CountryLocationsTabHolderPage.locations.Clear();

                List<string> strResults = strResult.Split(new string[] { "\r\n" }, StringSplitOptions.None).ToList();
                // The last element is skipped because each record ends with "\r\n", so splitting
                // leaves an empty trailing entry; an empty response gives one empty entry and no
                // records.
                for (int i = 0; i < strResults.Count() - 1; i++)
                {
                    string strResultLocation = strResults[i];
                    // Each record is comma separated: id, title, thumbnail file, area, an unused
                    // field, latitude, longitude. A record with fewer than seven fields or a
                    // non-numeric id throws and ends the loop, leaving only the records read so
                    // far.
                    int intId = int.Parse(strResultLocation.Split(",")[0]);
                    string strTitle = WebUtility.HtmlDecode(strResultLocation.Split(",")[1]).Replace("<br/>", " ");
                    string strThumbnail = App.pstrServerUrl + "/photos/location/thumbnails/" + strResultLocation.Split(",")[2];
                    string strArea = strResultLocation.Split(",")[3];
                    string strLat = strResultLocation.Split(",")[5];
                    string strLong = strResultLocation.Split(",")[6];
                    CountryLocationsTabHolderPage.locations.Add(new BondLocation { Id = intId, Title = strTitle, MainImage = strThumbnail, CityCountry = strArea, Latitude = strLat, Longditude = strLong });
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

        /// <summary>
        /// Handle the selected item and send them off to the location details page
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LstvCountryLocation_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            //if connected to the internet, get the selected item
            if (MainPage.objNetConnection.CheckNetConnection())
            {
                // SelectedItem may be null when the selection is cleared, and that null is passed
                // on to the details page.
                BondLocation objSelectedItem = lstvCountryLocations.SelectedItem as BondLocation;
                Navigation.PushAsync(new LocationDetailsTabHolderPage(objSelectedItem));
            }
        }
        /// <summary>
        /// Shows if the user is online or not
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            CheckConnection();
            // An empty list means the earlier fetch produced nothing, possibly because the device
            // was offline, so a connectivity change retries it.
            if (CountryLocationsTabHolderPage.locations.Count < 1)
            {
                RefreshLocationList();
            }
        }

        /// <summary>
        /// Check the connection and show the status
        /// </summary>
        private void CheckConnection()
        {
            //if connected to the internet, hide the offline notice and check the ads
            if (MainPage.objNetConnection.CheckNetConnection())
            
            {
                lblConnection.FadeTo(0, 250).ContinueWith(result =>
                {
                });

                ShowAdsCheck();
            }
            else
            {
                lblConnection.FadeTo(1, 250).ContinueWith(result =>
                {
                });
            }
        }
        /// <summary>
        /// The banner ad has been clicked on, so either open in browser or advert for full version
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BannerAd_Tapped(object sender, EventArgs e)
        {
            if (MainPage.objNetConnection.CheckNetConnection() && MainPage.objAdvert.Link != "")
            {
                // Links starting with "http" open in the browser; any other non-empty link is
                // treated as the full-version offer.
                if (MainPage.objAdvert.Link.StartsWith("http", StringComparison.Ordinal))
                {
                    Launcher.OpenAsync(MainPage.objAdvert.Link);
                }
                else
                {
                    Navigation.PushAsync(new PurchaseFullVersionPage());
                }
            }
        }
        /// <summary>
        /// Checks if the visible items should be seen or not
        /// </summary>
        private async void ShowAdsCheck()
        {
            // The purchase state is stored on MainPage so other pages read the same flag.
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

        /// <summary>
        /// Shows or hides the paid items based on if the user has paid or not
        /// </summary>
        /// <param name="show"></param>
        private async void ShowAds(bool show)
        {
            //if showing ads, any ads
            if (show == true)
            {
                await MainPage.objAdvert.GetProductPrice();


                // Connectivity is checked again after the price lookup because the connection may
                // drop while it is awaited.
                if (MainPage.objNetConnection.CheckNetConnection())
                {
                    await UpdateBanner();


                    BannerAd.IsVisible = true;
                }
            }
            else
            {
                BannerAd.IsVisible = false;
            }
        }


        /// <summary>
        /// Gets all the banner ad details needed
        /// </summary>
        private async Task UpdateBanner()
        {
            await MainPage.objAdvert.GetAdDetails();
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

            // BackgroundColour must be a hex colour string.
            BannerAd.BackgroundColor = Color.FromHex(MainPage.objAdvert.BackgroundColour);

        }
    }
}
