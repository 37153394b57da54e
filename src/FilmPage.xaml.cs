/*
 * Shows a list of films fetched from the server and a banner ad that is hidden once the full
 * version has been bought. The page's own OnAppearing and connectivity handler run
 * CheckConnection, which fades an offline label and starts the ad check. They also start
 * RefreshFilmList, whose completion handler parses the reply into the observable collection bound
 * to the list view. Connection, advert and purchase state are shared through static members of
 * MainPage.
 */
using Plugin.InAppBilling;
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
    public partial class FilmPage : ContentPage
    {
        /// <summary>
        /// Returns the same collection the list view displays, so callers see every later Clear and
        /// Add.
        /// </summary>
        public ObservableCollection<Models.Film> Films { get => films; }

        private readonly ObservableCollection<Models.Film> films = new ObservableCollection<Models.Film>();

        public FilmPage()
        {
            InitializeComponent();
            // Binding the observable collection lets the list view update itself as the completion
            // handler clears and fills it.
            lstvFilms.ItemsSource = films;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // OnAppearing adds this handler on every appearance and OnDisappearing removes it, so
            // the handler runs once per change.
            Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;

            CheckConnection();

            // When this is false, no fetch starts here; the connectivity handler fetches once the
            // list is still empty after a change.
            if (MainPage.objNetConnection.Connected)
            {
                RefreshFilmList();
            }
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // OnAppearing adds the handler again when the page comes back.
            Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;
        }
        private void RefreshFilmList()
        {
            WebClient client = new WebClient();
            Uri uri = new Uri(App.pstrServerUrl + "/app/list-films.php");
            var values = new System.Collections.Specialized.NameValueCollection();
            values.Add("GETVariableName1", "value1");
            values.Add("GETVariableName2", "value2");
            // The handler is attached before the request starts so the completion is never missed;
            // the handler also disposes this client.
            client.UploadValuesCompleted += Client_UploadValuesCompleted;
            client.UploadValuesAsync(uri, values);
        }
        private void Client_UploadValuesCompleted(object sender, UploadValuesCompletedEventArgs e)
        {
            // The request is over, so its WebClient is released.
            ((WebClient)sender).Dispose();
            // Any failure, including a network error surfacing through e.Result or a malformed
            // record, ends the list here; records added before the failure stay in the list.
            try
            {
                string Result = Encoding.UTF8.GetString(e.Result);
                // Clearing first makes each successful reply replace the list rather than append
                // to it.
                films.Clear();

                string[] delimiter = { "\r\n" };
                List<string> lstRecords = Result.Split(delimiter, StringSplitOptions.None).ToList();

                // The loop stops one element short, skipping whatever follows the last "\r\n"; a
                // reply ending in a line break leaves an empty string there.
                for (int i = 0; i < lstRecords.Count() - 1; i++)
                {
                    string strRecord = lstRecords[i];
                    // For a record such as "3,Dock,51.5,-0.1,0.2,0.3", this gives Id 3 and Name
                    // "Dock", and the four coordinates are kept as the strings "51.5", "-0.1",
                    // "0.2" and "0.3". A non-numeric id or fewer than six fields throws and ends
                    // the loop.
                    int intId = int.Parse(strRecord.Split(",")[0]);
                    string strName = strRecord.Split(",")[1];
                    string strCentreLatitude = strRecord.Split(",")[2];
                    string strCentreLongitude = strRecord.Split(",")[3];
                    string strSpanLatitude = strRecord.Split(",")[4];
                    string strSpanLongitude = strRecord.Split(",")[5];

                    films.Add(new Models.Film { Id = intId, Name = strName, CentreLat = strCentreLatitude, CentreLon = strCentreLongitude, SpanLat = strSpanLatitude, SpanLon = strSpanLongitude });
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
        private void LstvFilm_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Offline, a selection does nothing, since the next page needs the network.
            if (MainPage.objNetConnection.CheckNetConnection() == true) {
                var item = lstvFilms.SelectedItem as Models.Film;
                Navigation.PushAsync(new FilmLocationsTabHolderPage(item));
            }
        }
        private void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            CheckConnection();
            // The list is fetched only while empty, so a loaded list is not reloaded on every
            // connectivity change.
            if (films.Count < 1)
            {
                RefreshFilmList();
            }
        }
        private void CheckConnection()
        {
            if (MainPage.objNetConnection.CheckNetConnection() == true)
            {
                // The fade runs without being awaited. Online, the label fades out and the ad
                // check starts; offline, it fades back in.
                lblConnection.FadeTo(0, 250).ContinueWith(result => { });
                ShowAdsCheck();
            }
            else
            {
                lblConnection.FadeTo(1, 250).ContinueWith(result => { });
            }
        }
        private void BannerAd_Tapped(object sender, EventArgs e)
        {
            // An empty link or no connection makes a tap do nothing.
            if (MainPage.objNetConnection.CheckNetConnection() == true && MainPage.objAdvert.Link != "")
            {
                if (MainPage.objAdvert.Link.StartsWith("http", StringComparison.Ordinal))
                {
                    Launcher.OpenAsync(MainPage.objAdvert.Link);
                }
                else
                {
                    // In App Purchase : If the link does not star with http then it is assumed to  be purchase the full version
                    Navigation.PushAsync(new PurchaseFullVersionPage());
                }
            }
        }
        async void ShowAdsCheck()
        {
            // The purchase result is stored in the shared MainPage flag before deciding whether
            // ads show.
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
        async void ShowAds(bool show)
        {
            if (show == true)
            {
                // The price is fetched before the banner is filled, and the connection is checked
                // again because these awaits can outlast it.
                await MainPage.objAdvert.GetProductPrice();

                if (MainPage.objNetConnection.CheckNetConnection() == true)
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
            // The ad details are loaded first. Each empty text or image field then hides its
            // element, so a banner may show any mix of header, image and main text.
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
            // The background colour is read from the advert as a hex string.
            BannerAd.BackgroundColor = Color.FromHex(MainPage.objAdvert.BackgroundColour);
        }
    }
}
