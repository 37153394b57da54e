using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using TordeNia.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace TordeNia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FilmLocationsPage : ContentPage
    {
        public FilmLocationsPage()
        {
            InitializeComponent();
            // The list binds to the shared collection, so clearing and adding items there updates
            // the rows in place without resetting ItemsSource.
            lstvFilmLocations.ItemsSource = FilmLocationsTabHolderPage.locations;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            lblFilm.Text = FilmLocationsTabHolderPage.objSelectedFilm.Name + " locations";
            // This subscribes on every appearance and OnDisappearing unsubscribes, so each
            // connectivity change runs CheckConnection once.
            Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;
            CheckConnection();
            FilmLocationsTabHolderPage.locations.Clear();
            RefreshLocationList();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // OnAppearing adds the handler again when the page comes back.
            Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;
        }

        private void RefreshLocationList()
        {
            var strUrl = App.pstrServerUrl + "/app/list-locations.php?requestType=film&key=" + FilmLocationsTabHolderPage.objSelectedFilm.Id;

            // Create a new WebClient instance to perfom the async upload
            WebClient objWC = new WebClient();
            Uri objPassURI = new Uri(strUrl);
            System.Collections.Specialized.NameValueCollection postData = new System.Collections.Specialized.NameValueCollection()
            {
                { "GETVariableName1", "value1"},
                { "GETVariableName2", "value2"}
            };

            // Assign a completed event
            objWC.UploadValuesCompleted += Client_UploadValuesCompleted;
            // And upload the data!
            objWC.UploadValuesAsync(objPassURI, postData);
        }

        void Client_UploadValuesCompleted(object sender, UploadValuesCompletedEventArgs e)
        {
            // The request is over, so its WebClient is released.
            ((WebClient)sender).Dispose();
            // A failed request makes e.Result throw, and a malformed line makes Parse or the
            // indexing throw; either way the rows added before the failure stay, the rest are
            // skipped and the user is told.
            try
            {
                // Get the response as a string
                var strResult = Encoding.UTF8.GetString(e.Result);

                // The list is cleared again here as well as in OnAppearing, so overlapping
                // requests each rebuild the list from their own response instead of appending
                // twice.
                FilmLocationsTabHolderPage.locations.Clear();

                // Split the data into lines
                var strLines=strResult.Split(new[] { "\r\n" }, StringSplitOptions.None).ToList();

                // The last element is skipped, so the response is expected to end with "\r\n" and
                // leave an empty trailing element; a final line without that terminator is
                // dropped.
                for(int i=0; i<strLines.Count()-1;i++)
                {
                    var strLoc = strLines[i];
                    // Each line is split on commas into at least seven fields: id, title, image
                    // file, city, country, latitude, longitude. A comma inside a field shifts the
                    // later fields.
                    var intID = Int32.Parse(strLoc.Split(",")[0]);
                    var strTitle = System.Net.WebUtility.HtmlDecode(strLoc.Split(",")[1]).Replace("<br/>", " ");
                    var strMainImage = App.pstrServerUrl + "/photos/location/thumbnails/" + strLoc.Split(",")[2];
                    var strCityCountry = strLoc.Split(",")[3] + ", " + strLoc.Split(",")[4];
                    var strLat = strLoc.Split(",")[5];
                    var strLong = strLoc.Split(",")[6];
                    FilmLocationsTabHolderPage.locations.Add(new BondLocation() { Id = intID, Title = strTitle, MainImage = strMainImage, CityCountry = strCityCountry, Latitude=strLat, Longditude=strLong });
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

        private void LstvFilmLocation_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Taps while offline are ignored, since the details page is not opened without a
            // connection.
            if (MainPage.objNetConnection.CheckNetConnection())
            {
                BondLocation objLoc = lstvFilmLocations.SelectedItem as BondLocation;
                Navigation.PushAsync(new LocationDetailsTabHolderPage(objLoc));
            }
        }

        private void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            CheckConnection();

            // Refetches only when the list is empty, for example after the first load failed while
            // offline.
            if (FilmLocationsTabHolderPage.locations.Count < 1)
            {
                RefreshLocationList();
            }
        }

        private void CheckConnection()
        {
            if (MainPage.objNetConnection.CheckNetConnection())
            {
                // hide the offline label
                lblConnection.FadeTo(0, 250).ContinueWith(result =>
                {

                });

                // show the ads
                ShowAdsCheck();
            }
            else
            {
                // show the offline label
                lblConnection.FadeTo(1, 250).ContinueWith(result =>
                {

                });
            }
        }

        private void BannerAd_Tapped(object sender, EventArgs e)
        {
            if (MainPage.objNetConnection.CheckNetConnection())
            {
                // An empty link leaves the banner inert.
                if (MainPage.objAdvert.Link != "")
                {
                    // Links starting with "http" open in the browser, and any other non-empty
                    // value opens the purchase page.
                    if (MainPage.objAdvert.Link.StartsWith("http", StringComparison.Ordinal))
                    {
                        // open the hyperlink
                        Launcher.OpenAsync(MainPage.objAdvert.Link);
                    }
                    else
                    {
                        // open the display page.
                        Navigation.PushAsync(new PurchaseFullVersionPage());
                    }
                }
            }
        }

        /// <summary>
        /// The purchase check runs on every online check, so buying the full version hides the
        /// banner the next time the connection is checked.
        /// </summary>
        private async void ShowAdsCheck()
        {
            // check first to see if the full version has been purchased, if it has then remove the ads.
            MainPage.blnFullVersion = await MainPage.objAdvert.WasItemPurchased("full_version");

            if (MainPage.blnFullVersion == true)
            {
                // hide the ads
                ShowAds(false);
            }
            else
            {
                ShowAds(true);
            }
        }

        private async void ShowAds(bool show)
        {
            // if show is true then get the prices and show the ads
            if (show == true)
            {
                // Prices are loaded before the connection test, even when the banner ends up
                // hidden.
                await MainPage.objAdvert.GetProductPrice();

                // refresh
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

        private async Task UpdateBanner()
        {
            await MainPage.objAdvert.GetAdDetails();

            // Each part of the banner is shown only when its text is non-empty and is cleared
            // otherwise, so parts from an earlier advert do not linger.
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

            // FromHex is given BackgroundColour unchecked, so the banner colour depends entirely
            // on the advert data.
            BannerAd.BackgroundColor = Color.FromHex(MainPage.objAdvert.BackgroundColour);

        }
    }
}
