/*
 * Loads the latest locations from the server as comma-separated text lines and fills the
 * collection bound to the list view, while an offline label and an advert banner follow the
 * connection state. Each time the page appears it subscribes to connectivity changes, checks the
 * connection and starts an upload whose completion handler replaces the list contents. A
 * connectivity change re-checks the connection and reloads only an empty list. When online, the
 * connection check asks whether the full version was bought and then hides or fills the banner
 * from the advert state shared through MainPage. Item and banner taps act only while online.
 */
using TordeNia.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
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
    public partial class LatestLocationsPage : ContentPage
    {
        /// <summary>
        /// Bound once as ItemsSource in the constructor, so the Clear and Add calls below update
        /// the list view without rebinding.
        /// </summary>
        readonly ObservableCollection<BondLocation> locations = new ObservableCollection<BondLocation>();

        public LatestLocationsPage()
        {
            InitializeComponent();

            lstvLatestLocations.ItemsSource = locations;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // OnAppearing runs on every visit, so removing first keeps a single subscription;
            // otherwise each visit would add another handler and trigger another check and reload
            // per change.
            Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;
            Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;

            CheckConnection();

            RefreshLocationList();

        }

        private void RefreshLocationList()
        {

            // Each refresh creates its own WebClient and handler, and the handler disposes that
            // client when the request completes.
            var uri = App.pstrServerUrl + "/app/list-latest-locations.php";
            WebClient client = new WebClient();
            Uri myUri = new Uri(uri);
            System.Collections.Specialized.NameValueCollection nvc = new System.Collections.Specialized.NameValueCollection();

            nvc.Add("GETVariableName1", "value1");
            nvc.Add("GETVariableName2", "value2");

            // The handler is attached before the upload starts, so the completion event cannot be
            // missed.
            client.UploadValuesCompleted += Client_UploadValuesCompleted;
            client.UploadValuesAsync(myUri, nvc);
        }

        private void Client_UploadValuesCompleted(object sender, UploadValuesCompletedEventArgs e)
        {

            // The request is over, so its WebClient is released.
            ((WebClient)sender).Dispose();
            // e.Result throws when the request failed or was cancelled; the catch says so.
            try
            {
                string response = Encoding.UTF8.GetString(e.Result);


                // The reply replaces the earlier list rather than appending to it; a parse error
                // partway through keeps only the records added before it.
                locations.Clear();

                // split into lines
                List<string> arrResults = response.Split(new[] { "\r\n" }, StringSplitOptions.None).ToList<string>();

                // The text after the last CRLF is not parsed: "5,Tower,t.jpg,Paris,France\r\n"
                // splits into two elements, the second empty, so Count is 2 and only index 0 is
                // read.
                for (int i = 0; i < arrResults.Count() - 1; ++i)
                {
                    string line = arrResults[i];

                    // With that line, Id is 5, MainImage is the server URL plus
                    // "/photos/location/thumbnails/t.jpg" and CityCountry is "Paris, France"; a
                    // non-numeric id makes int.Parse throw into the catch.
                    int id = int.Parse(line.Split(",")[0]);
                    // Decoding comes before the replace, so an encoded "&lt;br/&gt;" also becomes
                    // a space.
                    string title = System.Net.WebUtility.HtmlDecode(line.Split(",")[1]).Replace("<br/>", " ");
                    string mainImage = App.pstrServerUrl + "/photos/location/thumbnails/" + line.Split(",")[2];
                    string cityCountry = line.Split(",")[3] + ", " + line.Split(",")[4];

                    locations.Add(new BondLocation() { Id = id, Title = title, MainImage = mainImage, CityCountry = cityCountry });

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

        private void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            CheckConnection();

            // An empty list, for example after a load that failed offline, is fetched again; a
            // filled list is kept.
            if (locations.Count < 1)
            {
                RefreshLocationList();
            }
        }

        private void CheckConnection()
        {
            if (MainPage.objNetConnection.CheckNetConnection())
            {
                // The fade runs over 250 ms and is not awaited, so the advert check starts at
                // once.
                lblConnection.FadeTo(0, 250).ContinueWith(result => { return; });
                ShowAdsCheck();
            }
            else
            {
                lblConnection.FadeTo(1, 250).ContinueWith(result => { return; });
            }
        }


        private void lstvLatestLocations_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (MainPage.objNetConnection.CheckNetConnection())
            {
                // When offline, a selection does nothing.
                BondLocation selectedLocation = lstvLatestLocations.SelectedItem as BondLocation;

                Navigation.PushAsync(new LocationDetailsTabHolderPage(selectedLocation));
            }
        }

        private void BannerAd_Tapped(object sender, EventArgs e)
        {
            if (MainPage.objNetConnection.CheckNetConnection())
            {
                if (MainPage.objAdvert.Link != "")
                {
                    // A link starting with "http" opens outside the app, any other non-empty link
                    // opens the purchase page, and an empty link does nothing.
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
        }

        private async void ShowAdsCheck()
        {
            // Stored in MainPage's shared flag, so the result also reaches code that reads
            // MainPage.blnFullVersion.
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
                // The connection is checked again after the awaited price request, because it may
                // have dropped meanwhile.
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

            // Each part is shown only when its text is non-empty, and an empty value clears it so
            // content from an earlier advert does not stay.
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
            // The colour comes from the advert's hex string through Color.FromHex.
            BannerAd.BackgroundColor = Color.FromHex(MainPage.objAdvert.BackgroundColour);
        }
    }
}
