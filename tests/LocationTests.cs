/*
 * Opens single locations from the Latest tab and checks their Details, Map and Comments tabs and
 * the share action. OpenLatest starts the app, optionally in a given culture, and taps the row.
 * Each test then waits for the location's address label before looking further, because the
 * details arrive after the page opens. The shown location is written to the CurrentBondLocation
 * row with key 1, and the page refills itself from that row when it returns off line without a
 * location.
 */
using System.Linq;
using TordeNia.Models;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xunit;

namespace TordeNia.Tests
{
    public class LocationTests
    {
        // Opens a location from the Latest tab, as a user taps it.
        private static AppSession OpenLatest(string strTitle, string strCulture = "")
        {
            AppSession objSession = new AppSession(strCulture: strCulture);
            objSession.Host.SelectTab("Latest");
            // Waits for the row first because the list fills only after the tab is selected; the
            // caller still has to wait for the details.
            objSession.WaitForScreen("Row: " + strTitle);
            objSession.Host.SelectRow(strTitle);
            return objSession;
        }

        [Fact]
        public void DetailsShowTheLocationAndAreCachedForWhenThePageComesBackWithNoLocation()
        {
            AppSession objSession = OpenLatest("Furka Pass");

            string strScreen = objSession.WaitForScreen("Label: Obergoms, Switzerland");
            Assert.Contains("Label: Furka Pass", strScreen);
            // Film names and the description are shown as the text the server sends, markup
            // included.
            Assert.Contains("Label: <em>Goldfinger</em><br/>", strScreen);
            Assert.Contains("Label: The mountain road where Bond's Aston Martin chases the Rolls-Royce & Tilly's Mustang.", strScreen);
            Assert.Contains("Label: Image Source: Photo by a visitor", strScreen);
            Assert.Contains("Image: " + App.pstrServerUrl + "/photos/location/furka.jpg", strScreen);
            // The location that was shown is written to the cache row with key 1.
            Assert.Equal("Furka Pass", objSession.Query(conn => conn.Query<CurrentBondLocation>("select * from CurrentBondLocation where CurrentBondLocationPK = 1").Single().Title));

            // The Login/Register item leaves the tabs, which forget the location; off line, coming
            // back restores it from the cache.
            objSession.Host.Toolbar("Login/Register");
            objSession.WaitForScreen("LoginRegisterPage");
            // Going off line before returning leaves the cache as the only source for the details.
            objSession.Host.Run(() => HeadlessDevice.SetOnline(false));
            objSession.Host.GoBack();
            objSession.Host.SelectTab("Details");
            strScreen = objSession.WaitForScreen("Label: Obergoms, Switzerland");
            Assert.Contains("Label: Furka Pass", strScreen);
            Assert.Contains("Label: You are currently offline", objSession.WaitForScreen("offline"));

            // A failed download is shown, and the page shows what the list gave.
            objSession.Host.Run(() => HeadlessDevice.SetOnline(true));
            objSession.Host.GoBack();
            AppSession.ServerDown = true;
            objSession.Host.SelectRow("Stoke Park");
            // The details request fails, so this address label comes from what the list row
            // carried.
            objSession.WaitForScreen("Label: Stoke Poges, United Kingdom");
            Assert.Equal("Error", objSession.Host.Alerts.Last().Title);
        }

        [Fact]
        public void LocationMapPinsTheLocationCloseUpOrSaysItIsUnavailable()
        {
            AppSession objSession = OpenLatest("Stoke Park", "de-DE");
            objSession.WaitForScreen("Label: Stoke Poges, United Kingdom");

            objSession.Host.SelectTab("Map");

            Map objMap = objSession.Host.Find<Map>();
            Pin objPin = objMap.Pins.Single();
            Assert.Equal(("Stoke Park", "Stoke Poges, United Kingdom", 51.5403, -0.5943), (objPin.Label, objPin.Address, objPin.Position.Latitude, objPin.Position.Longitude));
            // A close-up span of 5/160 of a degree of latitude, which is 0.03125, centred on the
            // pin.
            Assert.Equal((51.5403, 5 / 160d), (objMap.VisibleRegion.Center.Latitude, objMap.VisibleRegion.LatitudeDegrees));

            objSession.Host.GoBack();
            objSession.Host.SelectRow("Crab Key lookout");
            objSession.WaitForScreen("Label: Falmouth, Jamaica");
            objSession.Host.SelectTab("Map");
            // A location without coordinates gets the label and no map element.
            Assert.DoesNotContain("Map:", objSession.WaitForScreen("Label: A map for this location is currently unavailable"));
        }

        [Fact]
        public void ShareImageAsksTheDeviceToShareTheLocation()
        {
            AppSession objSession = OpenLatest("Old Royal Naval College Painted Hall");
            objSession.WaitForScreen("Label: London, United Kingdom");

            // The share image is found by its file name, share.png.
            objSession.Host.Tap(objSession.Host.Find<Image>(objImage => (objImage.Source as FileImageSource)?.File == "share.png"));

            ShareTextRequest objShare = objSession.Host.Run(() => HeadlessDevice.ShareRequests.Last());
            Assert.Equal("locations-guide.example - Old Royal Naval College Painted Hall", objShare.Title);
            // The text holds the title, the address, each film name followed by a space, and then
            // the description, separated by CRLF pairs.
            Assert.Equal("Old Royal Naval College Painted Hall\r\n\r\nLondon, United Kingdom\r\nGoldfinger Skyfall \r\n\r\nIts courtyards stand in for Whitehall.", objShare.Text);
        }

        [Fact]
        public void CommentsTabShowsTheLogsWithNumberedPhotosOrAsksToBeFirst()
        {
            AppSession objSession = OpenLatest("Furka Pass");
            objSession.WaitForScreen("Label: Obergoms, Switzerland");

            objSession.Host.SelectTab("Comments");

            // Photos are numbered as position/total, so waiting for 1/2 means the first photo card
            // is showing.
            string strScreen = objSession.WaitForScreen("Label: 1/2").Replace("\r", "");
            // Each log shows its text, author, an optional visit date and the update time, in that
            // order; this log has no visit date.
            Assert.Contains("Label: Closed in winter; go in summer.\nLabel: Moneypenny\nLabel: Updated 20 Aug 2024 18:40\n", strScreen);
            Assert.Contains("Label: Drove the whole pass in a rented convertible.\nLabel: Felix\nLabel: Visited 1 June 2024\nLabel: Updated 2 Jun 2024 10:15\n", strScreen);
            Assert.Contains("Label: The hairpins\nLabel: 1/2", strScreen);
            // Logged out, no log is one's own, so no delete button shows.
            Assert.DoesNotContain(objSession.Host.Elements().OfType<Image>(), objImage => (objImage.Source as FileImageSource)?.File == "delete.png");

            // The right arrow moves the photo carousel on to the second card.
            objSession.Host.Tap(objSession.Host.Find<PanCardView.Controls.RightArrowControl>());
            objSession.WaitForScreen("Label: Hotel Belvedere" + System.Environment.NewLine + "Label: 2/2");

            objSession.Host.GoBack();
            objSession.Host.SelectRow("Crab Key lookout");
            objSession.WaitForScreen("Label: Falmouth, Jamaica");
            objSession.Host.SelectTab("Comments");
            objSession.WaitForScreen("Label: There are no comments or visit logs for this location. Be the first!");

            // A failed request is shown and the page stays.
            AppSession.ServerDown = true;
            objSession.Host.SelectTab("Details");
            objSession.Host.SelectTab("Comments");
            // The failure arrives as an alert carrying the request's error message.
            objSession.WaitForScreen("Last alert: Error: Response status code does not indicate success: 404");
        }
    }
}
