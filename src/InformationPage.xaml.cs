/*
 * Shows an information page with a banner advert that appears only when the device is online and
 * the "full_version" item has not been bought. Appearing subscribes the page to connectivity
 * changes and runs the check once, and each later change runs it again. The check awaits the
 * purchase state and stores it in the shared MainPage.blnFullVersion. It then hides the banner, or
 * loads the price and ad details, fills the header, image, text and colour, and shows it. A tap
 * opens the ad's link or the purchase page.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Threading.Tasks;

namespace TordeNia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InformationPage : ContentPage
    {
        public InformationPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // This handler is added on every appearance and removed when the page disappears.
            Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;
            // Runs the check at once, because the handler fires only on later connectivity
            // changes.
            CheckConnection();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // OnAppearing adds the handler again when the page comes back.
            Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;
        }

        private void CheckConnection()
        {
            if (MainPage.objNetConnection.CheckNetConnection())
            {
                ShowAdsCheck();
            }
        }

        private void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            CheckConnection();
        }

        private void BannerAd_Tapped(object sender, EventArgs e)
        {
            // A tap does nothing when offline or when the ad has an empty Link.
            if (MainPage.objNetConnection.CheckNetConnection() && MainPage.objAdvert.Link != "")
            {
                // Any link starting "http" (including "https") opens externally; anything else opens
                // the purchase page.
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

        private async void ShowAdsCheck()
        {
            // Writes to the shared static flag, so the latest purchase state is kept on MainPage
            // and not only on this page.
            MainPage.blnFullVersion = await MainPage.objAdvert.WasItemPurchased("full_version");
            if (MainPage.blnFullVersion)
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
            if (show)
            {
                await MainPage.objAdvert.GetProductPrice();

                // Checks the connection again after the price call, since it may have dropped
                // while that call was awaited.
                if (MainPage.objNetConnection.CheckNetConnection())
                {
                    await UpdateBanner();

                    // Made visible only after UpdateBanner has filled every part, so a half-filled
                    // banner is not shown.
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

            // An empty part is cleared as well as hidden, so content from an earlier ad does not
            // stay when the new ad lacks that part.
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

            // BackgroundColour is read as a hex colour string, such as "#FF0000" for red.
            BannerAd.BackgroundColor = Color.FromHex(MainPage.objAdvert.BackgroundColour);
        }
    }
}
