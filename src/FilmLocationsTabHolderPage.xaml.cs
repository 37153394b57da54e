/*
 * Shows a tabbed page of locations for one film and adapts its toolbar to whether a user is logged
 * in. The film and the location collection are static, so the tab pages can read them. Each time
 * the page appears, it checks the local SQLite UserAccount table for row Id 1 with LoggedIn set,
 * then switches the toolbar and the blnLoggedIn flag to match. The toolbar handlers use that flag,
 * or the login item's current text, to choose between navigating, showing an alert, and logging
 * out.
 */
using TordeNia.Models;
using SQLite;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TordeNia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FilmLocationsTabHolderPage : TabbedPage
    {
        /// <summary>
        /// Shared by every instance of the page; the Locations property returns this same
        /// collection, so bindings through the property see changes made through the static field.
        /// </summary>
        public static ObservableCollection<BondLocation> locations = new ObservableCollection<BondLocation>();
        public ObservableCollection<BondLocation> Locations { get { return locations; } }

        /// <summary>
        /// Set only by ShowLoggedInMenu, so it always matches the toolbar; TbiNewLocation_Clicked
        /// reads it instead of querying the database again.
        /// </summary>
        bool blnLoggedIn = false;

        /// <summary>
        /// Constructing a second page replaces this value for every reader.
        /// </summary>
        public static Film objSelectedFilm;

        public FilmLocationsTabHolderPage(Film selectedFilm)
        {
            // This static is assigned before InitializeComponent, because the List and Map tabs
            // are built inside that call and their constructors read the selected film.
            objSelectedFilm = selectedFilm;
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            
            //Check if user logged in or not
            using (SQLiteConnection conn = new SQLiteConnection(App.pstrDBFilePath))
            {
                // Creating the table first lets the query below run on a fresh database that has
                // no UserAccount table yet.
                conn.CreateTable<UserAccount>();
                // Only row Id 1 counts: a missing row, or a row with LoggedIn=0, gives the
                // logged-out menu.
                if (conn.Query<UserAccount>("select * from UserAccount where Id=1 AND LoggedIn=1").Count() > 0)
                {
                    //User logged in
                    ShowLoggedInMenu(true);
                }
                else
                {
                    ShowLoggedInMenu(false);
                }
            }
           
        }

        /// <summary>
        /// True gives Logout and an enabled profile item; false gives Login/Register and disables
        /// the profile item, showing a blank icon.
        /// </summary>
        void ShowLoggedInMenu(bool blnShowLoggedInMenu)
        {
            if (blnShowLoggedInMenu == true)
            {
                TbiLogin.Text = "Logout";
                TbiLogin.IconImageSource = "exit.png";
                TbiProfile.IsEnabled = true;
                TbiProfile.IconImageSource = "user.png";
                blnLoggedIn = true;
            }
            else
            {
                TbiLogin.Text = "Login/Register";
                TbiLogin.IconImageSource = "login.png";
                TbiProfile.IsEnabled = false;
                TbiProfile.IconImageSource = "blank.png";
                blnLoggedIn = false;
            }
        }

        async void TbiNewLocation_Clicked(object sender, EventArgs e)
        {
            if (blnLoggedIn == true)
            {
                await Navigation.PushAsync(new SuggestNewLocationPage());
            }
            else
            {
                await DisplayAlert("Suggest New Location", "Please login or register for an account to suggest a new Bond location. ", "OK");
            }
        }

        void TbiLogin_Clicked(object sender, EventArgs e)
        {
            // The mode is read from the displayed text, so this literal must stay identical to the
            // one ShowLoggedInMenu sets.
            if(TbiLogin.Text == "Login/Register")
            {
                Navigation.PushAsync(new LoginRegisterPage());
            }
            else
            {
                //Check if remember flag is not set
                bool blnRemoveUserAccount = false;
                using (SQLiteConnection conn = new SQLiteConnection(App.pstrDBFilePath))
                {
                    conn.CreateTable<UserAccount>();
                    // When Remember is 0 the account row is deleted below; otherwise the row is
                    // kept and only LoggedIn is cleared.
                    if (conn.Query<UserAccount>("select * from UserAccount where Id=1 AND Remember=0").Count() > 0)
                    {
                        blnRemoveUserAccount = true;
                    }
                }

                //Remove account record or update loginin flag
                using (SQLiteConnection conn = new SQLiteConnection(App.pstrDBFilePath))
                {
                    conn.CreateTable<UserAccount>();
                    if (blnRemoveUserAccount == true)
                    {
                        conn.Query<UserAccount>("delete from UserAccount where Id=1");
                    }
                    else
                    {
                        conn.Query<UserAccount>("update UserAccount set LoggedIn=0 where Id=1");
                    }
                }
                // The toolbar and flag are reset at once, rather than waiting for the next
                // OnAppearing.
                ShowLoggedInMenu(false);
            }
        }

        private void TbiTwitterFollow_OnClick(object sender, EventArgs e)
        {
            // The launch is discarded rather than awaited, so the handler returns straight away.
            _ = Launcher.OpenAsync("https://twitter.com/example_account");
        }

        void TbiProfile_Clicked(object sender, EventArgs e)
        {
            // This item can only be tapped while logged in, because ShowLoggedInMenu disables it
            // otherwise.
            Navigation.PushAsync(new EditProfilePage());
        }

        void TbiInformation_Clicked(object sender, EventArgs e)
        {
            Navigation.PushAsync(new InformationPage());
        }
    }
}
