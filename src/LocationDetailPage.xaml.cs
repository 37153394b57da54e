/*
 * Shows one location's details from the object shared as
 * LocationDetailsTabHolderPage.objBondLocation, and fills that object only when its description is
 * empty. In that case it first reads the last saved location from a local SQLite table when no Id
 * is set. Then, if a connection is available, it downloads fresh details, copies them into the
 * shared object and writes them back to the table as its single row. Connectivity events drive an
 * offline notice and a banner advert, and the advert is hidden once the "full_version" item
 * reports as purchased.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using TordeNia.Models;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using SQLite;

namespace TordeNia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LocationDetailPage : ContentPage
    {
        /// <summary>
        /// One client per page instance, reused by every GetLocationDetails call this page makes.
        /// </summary>
        private HttpClient client = new HttpClient();

        public LocationDetailPage()
        {
            InitializeComponent();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // The handler is added each time the page appears and removed when it disappears, so
            // connection changes refresh the offline notice and the advert state.
            Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;

            CheckConnection();


            // A filled Description means the shared object already holds details, so a return to
            // this page rebinds them with no database read or download.
            if (string.IsNullOrEmpty(LocationDetailsTabHolderPage.objBondLocation.Description))
            {
                // An Id of zero means no location was chosen, so the last saved one is restored
                // from the table.
                if (LocationDetailsTabHolderPage.objBondLocation.Id == 0)
                {
                    using (SQLiteConnection conn = new SQLiteConnection(App.pstrDBFilePath))
                    {

                        // CreateTable makes the table if it does not exist yet, so the query below
                        // also works on a first run with an empty database.
                        conn.CreateTable<CurrentBondLocation>();

                        // The filter on key 1 matches the single row GetLocationDetails writes. If
                        // no row exists the loop body never runs and every field, including Id,
                        // keeps its value.
                        foreach (var bondLocation in conn.Query<CurrentBondLocation>
                            ("SELECT Id, Title, Description, MainImage, CityCountry, Films, Latitude, Longditude, MainImageSource " +
                            "from CurrentBondLocation WHERE CurrentBondLocationPK = 1;"))
                        {
                            LocationDetailsTabHolderPage.objBondLocation.Id = bondLocation.Id;
                            LocationDetailsTabHolderPage.objBondLocation.Title = WebUtility.HtmlDecode(bondLocation.Title);
                            LocationDetailsTabHolderPage.objBondLocation.Description = WebUtility.HtmlDecode(bondLocation.Description);
                            LocationDetailsTabHolderPage.objBondLocation.MainImage = bondLocation.MainImage;
                            LocationDetailsTabHolderPage.objBondLocation.CityCountry = bondLocation.CityCountry;
                            LocationDetailsTabHolderPage.objBondLocation.Films = bondLocation.Films;
                            LocationDetailsTabHolderPage.objBondLocation.Latitude = bondLocation.Latitude;
                            LocationDetailsTabHolderPage.objBondLocation.Longditude = bondLocation.Longditude;
                            LocationDetailsTabHolderPage.objBondLocation.MainImageSource = bondLocation.MainImageSource;
                        }
                    }
                }
                // This runs after the cache read, so the download overwrites cached values. If the
                // table had no row, Id is still zero and the request is sent with key 0.
                if (MainPage.objNetConnection.CheckNetConnection() == true)
                {
                    // A failed request leaves what the cache gave and says why.
                    try
                    {
                        await GetLocationDetails();
                    }
                    catch (Exception ex)
                    {
                        await DisplayAlert("Error", ex.Message, "OK");
                    }
                }
            }

            lblLocationTitle.Text = LocationDetailsTabHolderPage.objBondLocation.Title;
            // MainImage holds an absolute URI when the cache or the download set it; with neither
            // there is no image to show.
            if (LocationDetailsTabHolderPage.objBondLocation.MainImage != null)
            {
                imgMain.Source = ImageSource.FromUri(new Uri(LocationDetailsTabHolderPage.objBondLocation.MainImage));
            }
            lblCityCountry.Text = LocationDetailsTabHolderPage.objBondLocation.CityCountry;
            // Films is hidden when it is null, empty or the literal text "NULL", the same three
            // cases used for MainImageSource below.
            if (LocationDetailsTabHolderPage.objBondLocation.Films == null || LocationDetailsTabHolderPage.objBondLocation.Films == "" || LocationDetailsTabHolderPage.objBondLocation.Films == "NULL")
            {
                lblFilms.IsVisible = false;
            }
            else
            {
                lblFilms.Text = LocationDetailsTabHolderPage.objBondLocation.Films;
                lblFilms.IsVisible = true;
            }
            lblDescription.Text = LocationDetailsTabHolderPage.objBondLocation.Description;
            if (LocationDetailsTabHolderPage.objBondLocation.MainImageSource == null ||
                LocationDetailsTabHolderPage.objBondLocation.MainImageSource == "" ||
                LocationDetailsTabHolderPage.objBondLocation.MainImageSource == "NULL")
            {
                LblMainImageSource.IsVisible = false;
            }
            else
            {
                LblMainImageSource.Text = "Image Source: " + LocationDetailsTabHolderPage.objBondLocation.MainImageSource;
                LblMainImageSource.IsVisible = true;
            }
        }

        private async Task GetLocationDetails()
        {
            // The location Id is sent as the key query value, and the reply is plain text rather
            // than a structured format.
            string strHtml = await client.GetStringAsync(App.pstrServerUrl + "/app/display-location.php?&key=" + LocationDetailsTabHolderPage.objBondLocation.Id.ToString());

            // The reply is split on "<LineEnd>\r\n". Index 0 is never read, and indexes 1 to 8 are
            // title, description, city and country, image file name, films, latitude, longitude
            // and image source. A reply with fewer than nine pieces throws
            // ArgumentOutOfRangeException, which reaches the catch in OnAppearing as an alert.
            List<string> lstLocation = strHtml.Split(new string[] { "<LineEnd>\r\n" }, StringSplitOptions.None).ToList();

            LocationDetailsTabHolderPage.objBondLocation.Title = WebUtility.HtmlDecode(lstLocation[1]);
            LocationDetailsTabHolderPage.objBondLocation.Description = WebUtility.HtmlDecode(lstLocation[2]);
            LocationDetailsTabHolderPage.objBondLocation.CityCountry = lstLocation[3];
            // The server address is joined to the photo path and file name, giving the absolute
            // URI that OnAppearing passes to new Uri.
            LocationDetailsTabHolderPage.objBondLocation.MainImage = App.pstrServerUrl + "/photos/location/" + lstLocation[4];
            LocationDetailsTabHolderPage.objBondLocation.Films = lstLocation[5];
            LocationDetailsTabHolderPage.objBondLocation.Latitude = lstLocation[6];
            LocationDetailsTabHolderPage.objBondLocation.Longditude = lstLocation[7];
            LocationDetailsTabHolderPage.objBondLocation.MainImageSource = lstLocation[8];

            using (SQLiteConnection conn = new SQLiteConnection(App.pstrDBFilePath))
            {
                conn.CreateTable<CurrentBondLocation>();

                // Clearing the table before the insert keeps it to one row with key 1, the row
                // OnAppearing reads back. Query is used here only to run the statement, and its
                // result is ignored.
                conn.Query<CurrentBondLocation>("delete from CurrentBondLocation");

                // The nine values bind to the placeholders in the order of this column list, which
                // differs from the SELECT order above. Id is bound as text.
                conn.Query<CurrentBondLocation>("INSERT INTO CurrentBondLocation (CurrentBondLocationPK, Id, Title, MainImage, Description, CityCountry, Films, Latitude, Longditude, MainImageSource) " +
                    $"VALUES (1, ?, ?, ?, ?, ?, ?, ?, ?, ?);",
                    new string[] {
                        LocationDetailsTabHolderPage.objBondLocation.Id.ToString(),
                        LocationDetailsTabHolderPage.objBondLocation.Title,
                        LocationDetailsTabHolderPage.objBondLocation.MainImage,
                        LocationDetailsTabHolderPage.objBondLocation.Description,
                        LocationDetailsTabHolderPage.objBondLocation.CityCountry,
                        LocationDetailsTabHolderPage.objBondLocation.Films,
                        LocationDetailsTabHolderPage.objBondLocation.Latitude,
                        LocationDetailsTabHolderPage.objBondLocation.Longditude,
                        LocationDetailsTabHolderPage.objBondLocation.MainImageSource
                    }
                );
            }
        }

        /// <summary>
        /// The "&lt;br/&gt;" tags in the title and films, and the "&lt;em&gt;" tags in films, are
        /// removed for the plain-text share. The description is sent as it is.
        /// </summary>
        async void btnShare_Clicked(object sender, EventArgs e)
        {
            await Share.RequestAsync(new ShareTextRequest
            {
                Text = LocationDetailsTabHolderPage.objBondLocation.Title.Replace("<br/>", " ") + "\r\n\r\n" +
                LocationDetailsTabHolderPage.objBondLocation.CityCountry + "\r\n" +
                LocationDetailsTabHolderPage.objBondLocation.Films.Replace("<br/>", " ").Replace("<em>", "").Replace("</em>", "") + "\r\n\r\n" +
                LocationDetailsTabHolderPage.objBondLocation.Description,
                Title = "locations-guide.example - " + LocationDetailsTabHolderPage.objBondLocation.Title.Replace("<br/>", " "),
                Subject = "locations-guide.example - " + LocationDetailsTabHolderPage.objBondLocation.Title.Replace("<br/>", " ")
            });
        }

        /// <summary>
        /// Runs on page appearance and on every connectivity change. The fades are not awaited,
        /// because the empty ContinueWith only lets the call return straight away. Going offline
        /// leaves the banner as it was.
        /// </summary>
        private void CheckConnection()
        {
            if (MainPage.objNetConnection.CheckNetConnection() == true)
            {
                lblConnection.FadeTo(0, 250).ContinueWith(result => { });
                ShowAdsCheck();
            }
            else
            {
                lblConnection.FadeTo(1, 250).ContinueWith(result => { });
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // OnAppearing adds the handler again when the page comes back.
            Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;
        }

        private void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            CheckConnection();
        }

        private void BannerAd_Tapped(object sender, EventArgs e)
        {
            // A tap does nothing while offline or when the advert has an empty link.
            if (MainPage.objNetConnection.CheckNetConnection() == true)
            {
                if (MainPage.objAdvert.Link != "")
                {
                    // A link starting with "http" opens externally. Any other non-empty link opens
                    // the purchase page instead.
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

        /// <summary>
        /// The purchase result is stored in the shared MainPage.blnFullVersion, so the flag
        /// reflects the latest check by any page that runs this.
        /// </summary>
        private async void ShowAdsCheck()
        {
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
        /// The product price is fetched before the banner, and the connection is checked again
        /// after that await, because it may drop in between.
        /// </summary>
        private async void ShowAds(bool show)
        {
            if (show == true)
            {
                await MainPage.objAdvert.GetProductPrice();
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
        /// Header, header image and main text are each shown only when non-empty and are cleared
        /// otherwise, so nothing from an earlier advert stays visible. The background takes the
        /// advert's colour as a hex string.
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
            BannerAd.BackgroundColor = Color.FromHex(MainPage.objAdvert.BackgroundColour);
        }
    }
}
