/*
 * Two tests drive an offline AppSession. The first checks the start screen's tabs, its logged-out
 * toolbar, the offline label and the stored Ad Offset setting. The second opens the information
 * toolbar item and checks the about page's texts.
 */
using System.Linq;
using TordeNia.Models;
using Xunit;

namespace TordeNia.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartShowsTheTabsAndLoggedOutToolbarAndStoresTheAdOffset()
        {
            AppSession objSession = new AppSession(blnOnline: false);

            string strScreen = objSession.WaitForScreen("Tabs: [Movies] | Countries | Latest");
            Assert.Contains("Toolbar: My Profile (disabled) | Add Location | twitter.png | information.png | Login/Register", strScreen);
            Assert.Contains("Label: You are currently offline", objSession.WaitForScreen("offline"));
            // Reads the Ad Offset rows straight from the session's storage connection, so exactly
            // one row with value "0" must exist after start-up.
            Assert.Equal(new[] { "0" }, objSession.Query(conn => conn.Table<Setting>().Where(objSetting => objSetting.Name == "Ad Offset").Select(objSetting => objSetting.SettingValue).ToList()));
        }

        [Fact]
        public void InformationItemOpensTheAboutDisclaimerAndCreditsTexts()
        {
            AppSession objSession = new AppSession(blnOnline: false);

            objSession.Host.Toolbar("information.png");

            string strScreen = objSession.WaitForScreen("About TordeNia");
            Assert.Contains("Label: Disclaimer", strScreen);
            Assert.Contains("Label: Credits", strScreen);
            Assert.Contains("Icons made by Pixel perfect", strScreen);
            // The screen text begins with the navigation stack, so StartsWith confirms that
            // InformationPage is the page shown.
            Assert.StartsWith("== NavigationPage > InformationPage", strScreen);
        }
    }
}
