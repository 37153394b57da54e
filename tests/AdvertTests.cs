/*
 * Checks the advert banner, the purchase page, the toolbar link and the offline notice. The
 * banner's position is read from the "Ad Offset" row of the session's Setting table. Each tab
 * change shows the next advert, and the stored offset moves from 1 to 2 and then back to 0 after
 * the third advert. Taps are checked through the URIs the headless device records as opened, or
 * through the page that the navigation stack shows.
 */
using System.Linq;
using TordeNia.Models;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace TordeNia.Tests
{
    public class AdvertTests
    {
        /// <summary>
        /// Returns the stored SettingValue as text. Single fails the test if the row is missing or
        /// duplicated.
        /// </summary>
        private static string AdOffset(AppSession objSession)
        {
            return objSession.Query(conn => conn.Query<Setting>("select * from Setting where Name = 'Ad Offset'").Single().SettingValue);
        }

        // Moves the banner on to the unlock advert, the third, and returns its text.
        private static Label ShowUnlockAdvert(AppSession objSession)
        {
            // Each tab change shows the next advert, so two changes after the first advert reach
            // the third.
            objSession.WaitForScreen("Label: Bond In Motion");
            objSession.Host.SelectTab("Countries");
            objSession.WaitForScreen("Label: Guided tours of the Alps");
            objSession.Host.SelectTab("Latest");
            return objSession.Label("Upgrade to the full version for");
        }

        [Fact]
        public void BannerShowsEachAdvertInTurnAndStoresTheOffsetBackToZeroAfterTheLast()
        {
            AppSession objSession = new AppSession();

            Label objHeader = objSession.Label("Bond In Motion");
            objSession.WaitForScreen("Label: See the cars from the films");
            // The first advert has an image under the server's ads path, a header, and a colour
            // set on the label's parent.
            Assert.Contains("Image: " + App.pstrServerUrl + "/app/ads/cars.jpg", objSession.Host.Screen());
            Assert.Equal(Color.FromHex("1e90ff"), objSession.Host.Run(() => ((VisualElement)objHeader.Parent).BackgroundColor));
            // The check polls because the offset may be saved after the advert is already on
            // screen.
            Assert.True(objSession.Host.WaitFor(() => AdOffset(objSession) == "1"));

            // An advert without header or colour shows its text on the grey fallback.
            objSession.Host.SelectTab("Countries");
            Label objText = objSession.Label("Guided tours of the Alps");
            Assert.DoesNotContain("Bond In Motion", objSession.Host.Screen());
            Assert.Equal(Color.FromHex("c0c0c0"), objSession.Host.Run(() => ((VisualElement)objText.Parent).BackgroundColor));
            Assert.True(objSession.Host.WaitFor(() => AdOffset(objSession) == "2"));

            // The last advert is the unlock advert: its text ends with the price, and the offset starts again.
            objSession.Host.SelectTab("Latest");
            objSession.WaitForScreen("Label: Upgrade to the full version for £1.99");
            Assert.True(objSession.Host.WaitFor(() => AdOffset(objSession) == "0"));

            // A failed request shows the last advert again and keeps the offset.
            AppSession.ServerDown = true;
            objSession.Host.SelectTab("Countries");
            objSession.WaitForScreen("Label: Upgrade to the full version for £1.99");
            // Read once without waiting: after the failure the offset must still be 0.
            Assert.Equal("0", AdOffset(objSession));
        }

        [Fact]
        public void TappingTheBannerOpensAnHttpLinkOrThePurchasePage()
        {
            AppSession objSession = new AppSession();
            Label objHeader = objSession.Label("Bond In Motion");

            // The first advert's link is an https address, which is handed to the device to open.
            objSession.Host.Tap((View)objHeader.Parent);
            Assert.Equal("https://cars.example/bond", objSession.Host.Run(() => HeadlessDevice.OpenedUris.Last()));

            // The unlock advert's short link opens the purchase page from the Countries tab.
            objSession.Host.SelectTab("Latest");
            // Starting on Movies with the first advert, Latest shows the second and Countries the
            // third, the unlock advert.
            objSession.WaitForScreen("Label: Guided tours of the Alps");
            objSession.Host.SelectTab("Countries");
            objSession.Host.Tap((View)objSession.Label("Upgrade to the full version for").Parent);
            objSession.WaitForScreen("== NavigationPage > PurchaseFullVersionPage");
        }

        [Fact]
        public void PurchasePageShowsThePriceAndTheUnpaidPurchaseLeavesTheBanner()
        {
            AppSession objSession = new AppSession();
            objSession.Host.Tap((View)ShowUnlockAdvert(objSession).Parent);

            // The button's text carries the same price as the unlock advert.
            Button objUpgrade = objSession.Host.Button("Upgrade To Full Version (£1.99)");
            objSession.Host.Click(objUpgrade);
            objSession.Host.GoBack();

            // Back on the Latest tab the banner moves on to the first advert again.
            objSession.WaitForScreen("Label: Bond In Motion");
            // Going back without a completed purchase leaves blnFullVersion false, so the banner
            // keeps showing adverts.
            Assert.False(MainPage.blnFullVersion);
        }

        [Fact]
        public void TwitterItemAsksTheDeviceToOpenTheAccountFromTheMainAndFilmPages()
        {
            AppSession objSession = new AppSession();

            objSession.Host.Toolbar("twitter.png");

            Assert.Equal("https://twitter.com/example_account", objSession.Host.Run(() => HeadlessDevice.OpenedUris.Last()));
            objSession.WaitForScreen("Row: Skyfall");
            objSession.Host.SelectRow("Skyfall");
            objSession.WaitForScreen("Skyfall locations");
            // The same item is checked again from a film's page, since that page carries it too.
            objSession.Host.Toolbar("twitter.png");
            Assert.Equal("https://twitter.com/example_account", objSession.Host.Run(() => HeadlessDevice.OpenedUris.Last()));
        }

        [Fact]
        public void OfflineNoticeShowsAndTheListIsFetchedWhenTheDeviceIsBackOnline()
        {
            AppSession objSession = new AppSession(blnOnline: false);
            objSession.WaitForScreen("Label: You are currently offline");
            // Started offline, the Movies tab shows the notice and no rows.
            Assert.DoesNotContain("Row:", objSession.Host.Screen());

            // Going online raises the connectivity change the page listens for, which fetches the
            // list and then hides the notice.
            objSession.Host.Run(() => HeadlessDevice.SetOnline(true));

            objSession.WaitForScreen("Row: Goldfinger");
            Assert.True(objSession.Host.WaitFor(() => !objSession.Host.Screen().Contains("You are currently offline")));
        }
    }
}
