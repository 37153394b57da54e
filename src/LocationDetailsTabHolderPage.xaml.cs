/*
 * Shows a chosen bond location as a tabbed page whose toolbar changes with the login state kept in
 * a local SQLite UserAccount table. OnAppearing looks for row Id 1 marked logged in, updates the
 * toolbar through ShowLoggedInMenu and copies the session id into the static objCurrentUser. The
 * static fields are shared by every instance of the page. Toolbar handlers that navigate clear
 * blnRunOnDisappearingCode before the push, so OnDisappearing keeps objBondLocation. A plain exit
 * leaves the flag true and resets the location.
 */
using TordeNia.Models;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TordeNia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LocationDetailsTabHolderPage : TabbedPage
    {
        /// <summary>
        /// Read by OnDisappearing: true means leaving the page replaces objBondLocation with an
        /// empty one.
        /// </summary>
        public static bool blnRunOnDisappearingCode = true;
        public static UserAccount objCurrentUser = new UserAccount();
        /// <summary>
        /// Static, so each new page constructed overwrites the location for all instances.
        /// </summary>
        public static BondLocation objBondLocation;

        public LocationDetailsTabHolderPage(BondLocation selectedLocation)
        {
            InitializeComponent();
            objBondLocation = selectedLocation;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            using (SQLiteConnection conn = new SQLiteConnection(App.pstrDBFilePath, true))
            {
                // CreateTable adds the table only if it is absent, so the query below works even
                // on a fresh database.
                conn.CreateTable<UserAccount>();
                // Only the row with Id 1 is checked; if it exists and is logged in, the user
                // counts as logged in.
                List<UserAccount> lstTemp = conn.Query<UserAccount>("select * from UserAccount where Id=1 AND LoggedIn=1");
                if (lstTemp.Count() > 0)
                {
                    ShowLoggedInMenu(true);
                    // Only SessionID is copied; the other fields of the shared user object keep
                    // their earlier values.
                    objCurrentUser.SessionID = lstTemp[0].SessionID;
                }
                else
                {
                    ShowLoggedInMenu(false);
                }
            }
        }

        private void TbiLogin_Clicked(object sender, EventArgs e)
        {
            // The button's text is the state test, so it must match the string set in
            // ShowLoggedInMenu exactly.
            if (TbiLogin.Text == "Login/Register")
            {
                Navigation.PushAsync(new LoginRegisterPage());
            }
            else
            {
                bool blnForceLogin = false;

                // first check if the user explicitly unchecked the remember me option
                using (SQLiteConnection conn = new SQLiteConnection(App.pstrDBFilePath, true))
                {
                    conn.CreateTable<UserAccount>();
                    // A row with Remember=0 means the saved account is not kept across logout.
                    List<UserAccount> lstTemp = conn.Query<UserAccount>("select * from UserAccount where Id=1 AND Remember=0");
                    if (lstTemp.Count() > 0)
                    {
                        blnForceLogin = true;
                    }
                }

                // then either delete or mark loggedin as false
                using (SQLiteConnection conn = new SQLiteConnection(App.pstrDBFilePath, true))
                {
                    conn.CreateTable<UserAccount>();
                    // Example: with Remember=0 the row is deleted, so the next login starts with
                    // no stored user. Otherwise the row stays with LoggedIn=0.
                    if (blnForceLogin == true)
                    {
                        conn.Query<UserAccount>("delete from UserAccount where Id=1");
                    }
                    else
                    {
                        conn.Query<UserAccount>("update UserAccount set LoggedIn=0 where Id=1");
                    }
                }
                // The toolbar is switched directly rather than by reading the table again.
                ShowLoggedInMenu(false);
            }
        }
        private void TbiTwitterFollow_OnClick(Object sender, EventArgs e)
        {
            blnRunOnDisappearingCode = false;
            Launcher.OpenAsync("https://twitter.com/example_account");
            blnRunOnDisappearingCode = true;
        }

        private async void TbiProfile_Clicked(object sender, EventArgs e)
        {
            // The flag is set again only once the push, and this page's OnDisappearing, is done.
            blnRunOnDisappearingCode = false;
            await Navigation.PushAsync(new EditProfilePage());
            blnRunOnDisappearingCode = true;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Example: going back leaves the flag true and clears the location. Opening a child
            // page with the flag false keeps it.
            if (blnRunOnDisappearingCode == true)
            {
                // Replaced with a new empty instance, not set to null.
                objBondLocation = new BondLocation();
            }
        }

        /// <summary>
        /// True enables visit logging and profile and shows Logout. False disables both and gives
        /// them a blank icon.
        /// </summary>
        private void ShowLoggedInMenu(bool blnShowLoggedInMenu)
        {
            if (blnShowLoggedInMenu == true)
            {
                TbiLogin.Text = "Logout";
                TbiLogin.IconImageSource = "exit.png";
                TbiLogVisit.IsEnabled = true;
                TbiLogVisit.IconImageSource = "comment.png";
                TbiProfile.IsEnabled = true;
                TbiProfile.IconImageSource = "user.png";
            }
            else
            {
                TbiLogin.Text = "Login/Register";
                TbiLogin.IconImageSource = "login.png";
                TbiLogVisit.IsEnabled = false;
                TbiLogVisit.IconImageSource = "blank.png";
                TbiProfile.IsEnabled = false;
                TbiProfile.IconImageSource = "blank.png";
            }
        }

        private async void TbiLogVisit_Clicked(object sender, EventArgs e)
        {
            blnRunOnDisappearingCode = false;
            VisitLog objVisitLog = new VisitLog();
            objVisitLog.Id = 0;
            // The shared location is passed while the flag is false, so this page disappearing
            // during the push leaves it intact.
            await Navigation.PushAsync(new AddVisitLogPage(objBondLocation, objVisitLog));
            blnRunOnDisappearingCode = true;
        }

        private async void TbiInformation_Clicked(object sender, EventArgs e)
        {
            blnRunOnDisappearingCode = false;
            await Navigation.PushAsync(new InformationPage());
            blnRunOnDisappearingCode = true;
        }
    }
}
