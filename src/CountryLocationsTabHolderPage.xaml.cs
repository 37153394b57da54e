using System;
using System.Linq;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using TordeNia.Models;
using SQLite;
using Xamarin.Forms.Xaml;

namespace TordeNia
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class CountryLocationsTabHolderPage : TabbedPage
	{
		bool blnLoggedIn;
		
		public ObservableCollection<BondLocation> Locations
		{
			get { return locations; }
		}

		// static so that every page binds to the same collection
		public static ObservableCollection<BondLocation> locations = new ObservableCollection<BondLocation>();

		public static Country objSelectedCountry;

		// constructor for pushing a specific country
		public CountryLocationsTabHolderPage(Country selectedCountry) 
		{
			// The field is static, so each newly pushed page replaces the country for every page
			// that reads it; it is set before the tabs are built inside InitializeComponent.
			objSelectedCountry = selectedCountry;

			InitializeComponent();
		}

		/// <summary>
		/// Rechecks the database each time the page appears, so returning from the login or profile
		/// page refreshes the toolbar.
		/// </summary>
		protected override void OnAppearing()
		{
			base.OnAppearing();

			//check account to see if signed in
			using (SQLiteConnection conn = new SQLiteConnection(App.pstrDBFilePath))
			{
				// Creates the table if it doesn't exist, so the query also works on first run
				// before any account is saved.
				conn.CreateTable<UserAccount>();

				// Only the account with Id 1 is considered; any other rows never count as signed
				// in.
				var userAccounts = conn.Query<UserAccount>("select * from UserAccount where Id=1 AND LoggedIn=1");

				//if signed in then show the logged in menu
				if (userAccounts.Count() > 0)
				{
					ShowLoggedInMenu(true);
				}
				else
				{
					ShowLoggedInMenu(false);
				}
			}
		}

		private void TbiLogin_Clicked(object sender, EventArgs e)
		{
			// The toolbar text doubles as the login state, so this literal must match the one set
			// in ShowLoggedInMenu.
			// opening login page
			if (TbiLogin.Text == "Login/Register")
			{
				Navigation.PushAsync(new LoginRegisterPage());
			}
			// logging out
			else
			{
				// clear DB if remember isn't checked otherwise just update LoggedIn to false
				var blnRemoveUserAccount = false;
				using (SQLiteConnection conn = new SQLiteConnection(App.pstrDBFilePath))
				{
					conn.CreateTable<UserAccount>();

					// The flag becomes true when account 1 has Remember=0, and a true flag leads
					// to deleting the row below.
					var userAccounts = conn.Query<UserAccount>("select * from UserAccount where Id=1 AND Remember=0");
					//if remember isn't checked then the account gets cleared
					if (userAccounts.Count() > 0)
					{
						blnRemoveUserAccount = true;
					}
				}
					
				// clear DB if remember isn't checked otherwise just update LoggedIn to false
				using (SQLiteConnection conn = new SQLiteConnection(App.pstrDBFilePath))
				{
					conn.CreateTable<UserAccount>();

					// A deleted row means the next login starts from an empty account; otherwise
					// the stored details stay and only LoggedIn is cleared.
					if (blnRemoveUserAccount == true)
					{
						// clear DB
						conn.Query<UserAccount>("delete from UserAccount where Id=1");
					}
					else
					{
						// just update LoggedIn to false
						conn.Query<UserAccount>("update UserAccount set LoggedIn=0 where Id=1");
					}
				}

				//set profile menu to disabled with blank icon
				ShowLoggedInMenu(false);
			}
		}

		private async void TbiNewLocation_Clicked(object sender, EventArgs e)
		{
			// Set only by ShowLoggedInMenu, so it reflects the last database check or logout.
			if (blnLoggedIn == true)
			{
				// push suggest new location page
				await Navigation.PushAsync(new SuggestNewLocationPage());
			}
			else
			{
				await DisplayAlert("Suggest New Location", "Please login or register for an account to suggest a new Bond location. ", "OK");
			}
		}

		private void TbiTwitterFollow_OnClick(object sender, EventArgs e)
		{
			Xamarin.Essentials.Launcher.OpenAsync("https://twitter.com/example_account");
		}

		/// <summary>
		/// Keeps the login text, both icons and blnLoggedIn in step.
		/// </summary>
		private void ShowLoggedInMenu(bool blnShowLoggedInMenu)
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

		void TbiProfile_Clicked(object sender, EventArgs e)
		{
			// push edit profile page to add favourite actors
			Navigation.PushAsync(new EditProfilePage());
		}

		void TbiInformation_Clicked(object sender, EventArgs e)
		{
			//push information page onto display
			Navigation.PushAsync(new InformationPage());
		}
	}
}
