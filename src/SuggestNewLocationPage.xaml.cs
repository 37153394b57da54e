/*
 * Lets a user propose a filming location. The page gathers six text fields, reads the logged-in
 * account from a local SQLite database, and sends the fields with the account's session ID to the
 * app's server as a GET request. The server's comma-separated reply decides whether an error shows
 * on the page or a thank-you alert appears and the page is popped. Network state from
 * MainPage.objNetConnection enables or disables the submit button and shows or hides a connection
 * label, once at construction and again on every connectivity change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using TordeNia.Models;
using SQLite;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TordeNia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SuggestNewLocationPage : ContentPage
    {
        /// <summary>
        /// Holds the account copied from the local database by SaveSuggestion; it lives as long as
        /// the page, so later submits reuse earlier values when no logged-in row is found.
        /// </summary>
        private UserAccount objUser = new UserAccount();
        /// <summary>
        /// One client serves every submit made from this page.
        /// </summary>
        private HttpClient client = new HttpClient();

        public SuggestNewLocationPage()
        {
            InitializeComponent();
            // The handler keeps the submit button in step with the network while the page is open;
            // OnDisappearing removes it.
            Xamarin.Essentials.Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;
            CheckConnection();
        }

        private void HandleTextField_Changed(object sender, TextChangedEventArgs e)
        {
            // Any edit hides the previous error so it does not linger while the user corrects the
            // form.
            lblErrorMessages.IsVisible = false;
            lblErrorMessages.Text = "";
        }

        /// <summary>
        /// Errors are gathered into one string so more checks could each add a line before a single
        /// display.
        /// </summary>
        private async void btnSubmitLocationSuggestion_Clicked(object sender, EventArgs e)
        {
            string strErrorMessages = "";
            //Check for empty fields
            if (string.IsNullOrWhiteSpace(txtTitle.Text) && string.IsNullOrWhiteSpace(txtCountry.Text) && string.IsNullOrWhiteSpace(txtCity.Text) && string.IsNullOrWhiteSpace(txtFilms.Text) && string.IsNullOrWhiteSpace(txtDescription.Text) && string.IsNullOrWhiteSpace(txtMap.Text))
            {
                // The form is refused only when every field is blank; filling any one field lets
                // the submit go ahead.
                strErrorMessages += "Please fill out the form to suggest a location" + "\r\n";
            }

            if (strErrorMessages != "")
            {
                lblErrorMessages.Text = strErrorMessages;
                lblErrorMessages.IsVisible = true;
            }
            else
            {
                //save to api
                if (MainPage.objNetConnection.CheckNetConnection() == true)
                {
                    // A failed request or an unreadable reply is shown like the server's refusal.
                    try
                    {
                        // This network check is made again at click time, so going offline after
                        // the button was enabled sends nothing.
                        await SaveSuggestion();
                    }
                    catch (Exception ex)
                    {
                        lblErrorMessages.Text = ex.Message;
                        lblErrorMessages.IsVisible = true;
                    }
                }
            }
        }

        private async Task SaveSuggestion()
        {
            //update user account with login
            using (SQLiteConnection conn = new SQLiteConnection(App.pstrDBFilePath))
            {
                // Ensures the table exists so the query below does not fail on a fresh database.
                conn.CreateTable<UserAccount>();
                List<UserAccount> AccountData = conn.Query<UserAccount>("select * from UserAccount where Id=1 AND LoggedIn=1");
                int recordCount = AccountData.Count();
                // Copies the account only when exactly one row has Id 1 and LoggedIn 1; otherwise
                // SessionID may stay null and is then sent as an empty value.
                if (recordCount == 1)
                {
                    objUser.Id = 1;
                    objUser.Email = AccountData[0].Email;
                    objUser.DisplayName = AccountData[0].DisplayName;
                    objUser.LoggedIn = 1;
                    objUser.SessionID = AccountData[0].SessionID;
                }
            }

            // Each value is percent-escaped and nulls become empty, so a title like "A&B" is sent
            // as "A%26B" and cannot break the query string.
            string strURL = App.pstrServerUrl + "/app/add-suggestion.php?user=" + Uri.EscapeDataString(objUser.SessionID ?? "") + "&title=" + Uri.EscapeDataString(txtTitle.Text ?? "") + "&country=" + Uri.EscapeDataString(txtCountry.Text ?? "") + "&city=" + Uri.EscapeDataString(txtCity.Text ?? "") + "&films=" + Uri.EscapeDataString(txtFilms.Text ?? "") + "&description=" + Uri.EscapeDataString(txtDescription.Text ?? "") + "&mapLink=" + Uri.EscapeDataString(txtMap.Text ?? "");

            var response = await client.GetStringAsync(strURL);
            // The reply is split on commas: a first piece of "1" means accepted, and anything else
            // uses the second piece as the message, so "0,Not logged in" shows "Not logged in".
            List<string> APIResult = response.Split(new string[] { "," }, StringSplitOptions.None).ToList();

            if (APIResult[0] != "1")
            {
                lblErrorMessages.Text = APIResult[1];
                lblErrorMessages.IsVisible = true;
            }
            else
            {
                await DisplayAlert("Suggestion Received", "Thank you for your suggestion. " , "OK");
                // Leaves the page only after the alert is dismissed.
                await Navigation.PopAsync();
            }
        }

        private void btnClearForm_Clicked(object sender, EventArgs e)
        {
            lblErrorMessages.IsVisible = false;
            lblErrorMessages.Text = "";

            // Clearing to empty strings rather than null keeps later escaping and blank checks
            // consistent.
            txtTitle.Text = "";
            txtCountry.Text = "";
            txtCity.Text = "";
            txtFilms.Text = "";
            txtDescription.Text = "";
            txtMap.Text = "";
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // The page is only left by going back, so it stops listening once it is closed.
            Xamarin.Essentials.Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;
        }

        //connectivity checks
        void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            CheckConnection();
        }

        void CheckConnection()
        {
            if (MainPage.objNetConnection.CheckNetConnection() == true)
            {
                // The fade runs without being awaited, so the button state below changes at once
                // while the label animates.
                lblConnection.FadeTo(0).ContinueWith(result =>
                {
                    return;
                });
                    btnSubmitLocationSuggestion.IsEnabled = true;
                }
            else
            {
                // Full opacity shows the connection label while offline.
                lblConnection.FadeTo(1).ContinueWith(result =>
                {
                    return;
                });
                btnSubmitLocationSuggestion.IsEnabled = false;
            }
        }
    }
}
