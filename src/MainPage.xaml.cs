/*
 * Main tabbed page that rereads the local SQLite database each time it appears. It sets the
 * toolbar to a logged-in or logged-out state, loads the stored ad offset into a shared
 * advertisement object (seeding a zero row on first run), and then checks network connectivity.
 * Toolbar handlers navigate to other pages or open an external link. Logout either clears the
 * LoggedIn flag or deletes the account row, depending on the Remember flag. The blnLoggedIn field
 * is set only through ShowLoggedInMenu and gates the suggest-location action.
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Maps;
using Plugin.Geolocator;
using SQLite;
using TordeNia.Models;

namespace TordeNia
{
    public partial class MainPage : TabbedPage
    {
        /// <summary>
        /// Mirrors the state last passed to ShowLoggedInMenu; TbiNewLocation_Clicked reads it to
        /// choose between navigation and an alert.
        /// </summary>
        private bool blnLoggedIn;
        public static bool blnFullVersion = false;
        /// <summary>
        /// Static, so it is reachable from other pages; every OnAppearing overwrites its AdOffset
        /// from the Setting table.
        /// </summary>
        public static Advertisement objAdvert = new Advertisement();
        public static NetConnection objNetConnection = new NetConnection();

        public MainPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs again on each return to this page, for example after the login page is popped, so
        /// the login state read below refreshes the toolbar.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            NavigationPage.SetTitleIconImageSource(this, "icon.png");

            //check login
            using (SQLiteConnection conn = new SQLiteConnection(App.pstrDBFilePath))
            {
                // Creating the table first lets a fresh database return zero rows instead of
                // failing on a missing table.
                conn.CreateTable<UserAccount>();
                // Only the row with Id 1 is checked, so a count of 1 means logged in and 0 means
                // logged out or no account.
                int intAccount = conn.Query<Models.UserAccount>("select * from UserAccount where Id=1 AND LoggedIn=1").Count();

                if (intAccount > 0)
                {
                    //is logged in
                    ShowLoggedInMenu(true);
                }
                else
                {
                    //not logged in
                    ShowLoggedInMenu(false);
                }
            }

            //check settings
            bool blnFirstRun = false;
            using (SQLiteConnection conn = new SQLiteConnection(App.pstrDBFilePath))
            {
                conn.CreateTable<Setting>();
                List<Setting> lstSetting = conn.Query<Models.Setting>("select * from Setting where Name='Ad Offset'");

                // No Ad Offset row yet is treated as a first run, with the offset defaulting to 0.
                if (lstSetting.Count() < 1)
                {
                    objAdvert.AdOffset = 0;
                    blnFirstRun = true;
                }
                else
                {
                    // The value is stored as text, so "0" converts to 0; text that is not a number
                    // would throw here.
                    objAdvert.AdOffset = Convert.ToInt16(lstSetting[0].SettingValue);
                    blnFirstRun = false;
                }

            }

            // The insert uses its own connection after the read, so the next appearance finds the
            // row and takes the else branch.
            if (blnFirstRun)
            {
                //save ad offset
                using (SQLiteConnection conn = new SQLiteConnection(App.pstrDBFilePath))
                {
                    conn.CreateTable<Setting>();
                    conn.Query<Models.Setting>("insert into Setting (Name, SettingValue) values ('Ad Offset', '0')");
                }
            }

            //set/check net connection
            objNetConnection.CheckNetConnection();
        }

        private void TbiLogin_Clicked(object sender, EventArgs e)
        {

            //login clicked
            if (TbiLogin.Text == "Login/Register")
            {    
                Navigation.PushAsync(new LoginRegisterPage());
            }
            else
            {
                //logout clicked
                //check remember
                bool blnRemoveUserAccount = false;
                using (SQLiteConnection conn = new SQLiteConnection(App.pstrDBFilePath))
                {
                    conn.CreateTable<UserAccount>();
                    // Counts 1 only when account row 1 exists with Remember=0; a missing row or a
                    // nonzero Remember gives 0, and the row is kept.
                    int intRemember = conn.Query<Models.UserAccount>("select * from UserAccount where Id=1 AND Remember=0").Count();

                    if (intRemember > 0)
                    {
                        //dont remember me is set - so remove full login from device
                        blnRemoveUserAccount = true;
                    }
                }

                //logged out
                using (SQLiteConnection conn = new SQLiteConnection(App.pstrDBFilePath))
                {
                    conn.CreateTable<UserAccount>();

                    // Deleting removes the account row; updating keeps the row and clears only
                    // LoggedIn, so the next appearance shows the logged-out menu.
                    if (blnRemoveUserAccount)
                    {
                        //remove login
                        conn.Query<Models.UserAccount>("delete from UserAccount where Id=1");
                    }
                    else
                    {
                        //just logged out
                        conn.Query<Models.UserAccount>("update UserAccount set LoggedIn=0 where Id=1");
                    }    
                    
                }

                //show menu
                ShowLoggedInMenu(false);
            }

        }

        private void TbiProfile_Clicked(object sender, EventArgs e)
        {
            Navigation.PushAsync(new EditProfilePage());
        }

        private async void TbiNewLocation_Clicked(object sender, EventArgs e)
        {
            // Relies on the flag set by ShowLoggedInMenu, which reflects the database state read
            // at the last appearance or logout.
            if (blnLoggedIn)
            {
                await Navigation.PushAsync(new SuggestNewLocationPage());
            }
            else
            {
                await DisplayAlert("Suggest New Location", "Please login or register for an account to suggest a new Bond location. ", "OK");
            }
        }

        private void TbiTwitterFollow_OnClick(object sender, EventArgs e)
        {
            Launcher.OpenAsync("https://twitter.com/example_account");
        }

        /// <summary>
        /// This is the only place where the toolbar and blnLoggedIn change together, which keeps
        /// the button text tested in TbiLogin_Clicked in step with the field.
        /// </summary>
        private void ShowLoggedInMenu(bool blnShowLoggedInMenu)
        {
            if (blnShowLoggedInMenu)
            {
                this.TbiLogin.Text = "Logout";
                this.TbiLogin.IconImageSource = "exit.png";
                this.TbiProfile.IsEnabled = true;
                this.TbiProfile.IconImageSource = "user.png";
                blnLoggedIn = true;
            }
            else
            {
                this.TbiLogin.Text = "Login/Register";
                this.TbiLogin.IconImageSource = "login.png";
                // The profile button is disabled while logged out, so this toolbar reaches
                // EditProfilePage only after login.
                this.TbiProfile.IsEnabled = false;
                this.TbiProfile.IconImageSource = "blank.png";
                blnLoggedIn = false;
            }
        }

        private void TbiInformation_Clicked(object sender, EventArgs e)
        {
            Navigation.PushAsync(new InformationPage());
        }
    }
}
