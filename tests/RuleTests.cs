/*
 * Checks behaviour shared by several pages: the visit log form's photo limit and its recovery
 * after refusals, the release of connectivity listeners when pages go away, and the offline state
 * of submit buttons and list taps. HeadlessDevice supplies the photos, the online switch and the
 * listener count, and the tests read each of them through Host.Run.
 */
using System.IO;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace TordeNia.Tests
{
    // The rules that the app's pages rest on, beyond each page's own test.
    public class RuleTests
    {
        [Fact]
        public void VisitLogFormRefusesAnEmptyLogTakesNoMoreThanSixPhotosAndStaysUsableWhenTheServiceRefuses()
        {
            AppSession objSession = new AppSession();
            string strEmail = objSession.LogIn();
            objSession.Host.SelectTab("Latest");
            objSession.Host.SelectRow("Glen Etive");
            objSession.WaitForScreen("Tabs: [Details]");
            // The visit log form is reached from a location's tabs and needs a logged-in user.
            objSession.Host.Toolbar("Log Visit");

            // An empty form is refused with a label.
            objSession.Host.Click(objSession.Host.Button("Submit"));
            objSession.WaitForScreen("Label: Please enter visit log text or the date you visited the location");

            Image objAdd = objSession.Host.Find<Image>(objImage => (objImage.Source as FileImageSource)?.File == "choose_image.png");
            // Each pass hands the device one new temp file and then taps the add image, which
            // picks that file.
            for (int intPhoto = 0; intPhoto < 6; intPhoto++)
            {
                string strPath = Path.GetTempFileName();
                objSession.Host.Run(() => HeadlessDevice.HandPhoto(strPath));
                objSession.Host.Tap(objAdd);
            }
            Assert.Equal(6, objSession.Host.Elements().OfType<ImageButton>().Count());
            // Six photos become six removable ImageButtons and the add image hides, so a seventh
            // cannot be picked.
            Assert.False(objSession.Host.Run(() => objAdd.IsVisible));

            // Removing one shows the add button again; with no photo left on the device, the pick
            // is a cancel and adds nothing.
            objSession.Host.Click(objSession.Host.Elements().OfType<ImageButton>().First());
            Assert.True(objSession.Host.WaitFor(() => objAdd.IsVisible));
            objSession.Host.Tap(objAdd);
            // Still five: the pick with no photo handed over added nothing.
            Assert.Equal(5, objSession.Host.Elements().OfType<ImageButton>().Count());

            // An expired session makes the service refuse the log; the form can be corrected and sent again.
            lock (AppSession.Server)
            {
                // Sessions are matched by their value, the e-mail, and copied into a list before
                // removal, so the dictionary is not changed while it is being enumerated.
                AppSession.Server.Sessions.Where(objPair => objPair.Value == strEmail).ToList().ForEach(objPair => AppSession.Server.Sessions.Remove(objPair.Key));
            }
            objSession.Host.Type(objSession.Host.Find<Editor>(), "Foggy.");
            objSession.Host.Click(objSession.Host.Button("Submit"));
            objSession.WaitForScreen("Label: Please log in to log a visit");
            Assert.True(objSession.Host.Run(() => objSession.Host.Button("Submit").IsEnabled && objSession.Host.Button("Clear All").IsEnabled && objSession.Host.Find<Editor>().IsEnabled));
            objSession.Host.Click(objSession.Host.Elements().OfType<ImageButton>().First());
            // The form stays editable: removing another photo leaves four.
            Assert.True(objSession.Host.WaitFor(() => objSession.Host.Elements().OfType<ImageButton>().Count() == 4));

            // A failed request is shown the same way.
            objSession.ClickWhileServerDown(objSession.Host.Button("Submit"));
            Assert.True(objSession.Host.Run(() => objSession.Host.Button("Submit").IsEnabled));
        }

        [Fact]
        public void PagesListenForConnectivityOnlyWhileShown()
        {
            AppSession objSession = new AppSession();
            objSession.WaitForScreen("Row: Skyfall");
            // The count taken once the first list is on screen is the baseline.
            int intListeners = objSession.Host.Run(() => HeadlessDevice.ConnectivityListeners);

            // Two rounds through the tabs, a film, a location and its information page. If any
            // page kept its listener after it was left, the count would grow.
            for (int intVisit = 0; intVisit < 2; intVisit++)
            {
                objSession.Host.SelectTab("Countries");
                objSession.Host.SelectTab("Movies");
                objSession.Host.SelectRow("Skyfall");
                objSession.Host.SelectRow("Glen Etive");
                objSession.WaitForScreen("Label: Glencoe, United Kingdom");
                objSession.Host.Toolbar("information.png");
                // The three GoBack calls undo the three pushes: the information page, the location
                // and the film.
                objSession.Host.GoBack();
                objSession.Host.GoBack();
                objSession.Host.GoBack();
            }

            Assert.Equal(intListeners, objSession.Host.Run(() => HeadlessDevice.ConnectivityListeners));
        }

        [Fact]
        public void OfflineTheSubmitButtonsAreDisabledAndListTapsAreIgnored()
        {
            AppSession objSession = new AppSession();
            objSession.LogIn();
            objSession.Host.Toolbar("Add Location");
            Button objSubmit = objSession.Host.Button("Submit");

            objSession.Host.Run(() => HeadlessDevice.SetOnline(false));
            // The button turns off as soon as the device goes off line.
            Assert.False(objSubmit.IsEnabled);
            objSession.WaitForScreen("Label: You are currently offline");
            objSession.Host.Run(() => HeadlessDevice.SetOnline(true));
            Assert.True(objSubmit.IsEnabled);

            objSession.Host.GoBack();
            objSession.Host.Run(() => HeadlessDevice.SetOnline(false));
            objSession.Host.SelectRow("Skyfall");
            // Off line the tap is ignored, so the stack still shows the main page on Movies.
            Assert.StartsWith("== NavigationPage > MainPage > Movies", objSession.Host.Screen());
        }
    }
}
