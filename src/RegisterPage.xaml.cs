/*
 * Registers a new account from this page. On submit, every field rule is checked locally and all
 * failures are shown together in lblErrorMessages. Only when no rule fails and the device reports
 * a network connection are the details sent to the server as query parameters. A successful
 * comma-separated reply is stored as the single local UserAccount row, and the app's root page
 * becomes a new MainPage. While the page is visible, connectivity changes fade a connection label
 * in or out.
 */
using System;
using System.Linq;

using System.Net.Http;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

using SQLite;
using System.Collections.Generic;

using TordeNia.Models;

namespace TordeNia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RegisterPage : ContentPage
    {

        /// <summary>
        /// One HttpClient per page instance, reused for every submission.
        /// </summary>
        private HttpClient client = new HttpClient();

        public RegisterPage()
        {
            InitializeComponent();
        }


        protected override void OnAppearing()
        {

            base.OnAppearing();

            // This subscription is paired with the removal in OnDisappearing, and the immediate
            // CheckConnection call sets the label on open instead of waiting for the first change.
            Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;

            CheckConnection();

        }


        /// <summary>
        /// Hides lblConnection over 250 ms when MainPage.objNetConnection reports a connection and
        /// shows it otherwise; the fade is not awaited, so this returns before the animation ends.
        /// </summary>
        private void CheckConnection()
        {

            if (MainPage.objNetConnection.CheckNetConnection())
            {

                lblConnection.FadeTo(0, 250).ContinueWith((result) =>
                {
                    
                });
            }
            else
            {

                lblConnection.FadeTo(1, 250).ContinueWith((result) =>
                {
                    
                });
            }
        }


        async void BtnSubmitRegistration_Clicked(object sender, EventArgs e)
        {

            // Each failed rule appends its own line, so a password "abc" with a blank e-mail
            // yields four lines: empty e-mail, length, uppercase and number.
            String errorMessages = "";

            // ERROR VALIDATION LOGIC

            if (String.IsNullOrWhiteSpace(txtEmail.Text))
            {
                errorMessages += "E-mail Address is empty\r\n";
            }
            else if (txtEmail.Text.Contains(","))
            {
                // The server reply is split on commas and carries the e-mail and display name back
                // as fields, so a comma in them would shift every later field.
                errorMessages += "E-mail addresses cannot contain a comma\r\n";
            }

            if (String.IsNullOrWhiteSpace(txtPassword.Text))
            {
                errorMessages += "Password is empty\r\n";
            }
            else {

                // A blank or whitespace-only password takes the empty branch above, so these
                // checks run only on non-blank text.
                if (txtPassword.Text.Length < 8)
                {
                    errorMessages += "Password length must be greater than 8 characters\r\n";
                }

                if (!(txtPassword.Text.Any(char.IsUpper)))
                {
                    errorMessages += "Password must include at least 1 uppercase character\r\n";
                }

                if (!(txtPassword.Text.Any(char.IsDigit)))
                {
                    errorMessages += "Password must include at least 1 number\r\n";
                }

                if (txtPassword.Text.Contains(","))
                {
                    errorMessages += "Password must not contain a comma\r\n";
                }

            }

            if (txtPassword.Text != txtRepeatPassword.Text)
            {
                errorMessages += "Passwords don't match\r\n";
            }

            if (String.IsNullOrWhiteSpace(txtDisplayName.Text))
            {
                errorMessages += "Display Name is empty\r\n";
            }
            else if (txtDisplayName.Text.Contains(","))
            {
                errorMessages += "Display Name must not contain a comma\r\n";
            }


            // An empty string means every rule passed.
            if (errorMessages != "")
            {

                lblErrorMessages.Text = errorMessages;
                lblErrorMessages.IsVisible = true;

            }
            else {

                // Connected to network? Yes -> go Online

                if (MainPage.objNetConnection.CheckNetConnection())
                {
                    // A failed request or an unreadable reply is shown like the server's refusal.
                    try
                    {
                        await SendRegistrationDetails();
                    }
                    catch (Exception ex)
                    {
                        lblErrorMessages.Text = ex.Message;
                        lblErrorMessages.IsVisible = true;
                    }
                }

            }

        }

        private async Task SendRegistrationDetails()
        {

            // Each value is escaped so characters such as & or = cannot break the query string.
            // The reply's first field is a status; on success, fields 2, 3 and 4 hold the display
            // name, e-mail and session id.
            string result = await client.GetStringAsync(App.pstrServerUrl + "/app/create_user.php?email=" + Uri.EscapeDataString(txtEmail.Text) + "&password=" + Uri.EscapeDataString(txtPassword.Text) + "&displayname=" + Uri.EscapeDataString(txtDisplayName.Text));
            List<string> variables = result.Split(',').ToList();

            // Any status other than "1" counts as a refusal, and the second field is shown as its
            // message.
            if (variables[0] != "1")
            {
                lblErrorMessages.Text = variables[1];
                lblErrorMessages.IsVisible = true;
            }
            else {

                // The fixed Id of 1 keeps one account locally; the delete below matches on that
                // same key before inserting.
                UserAccount ua = new UserAccount
                {
                    Id = 1,
                    Email = variables[3],
                    DisplayName = variables[2],
                    LoggedIn = 1,
                    SessionID = variables[4]
                };

                if (chkRememberLoginDetails.IsChecked)
                {
                    // The password is kept in the device's secure storage, not in the database.
                    await SecureStorage.SetAsync("Password", txtPassword.Text);
                    ua.Remember = 1;
                }
                else {
                    // Unticking also removes any password saved earlier.
                    ua.Remember = 0;
                    SecureStorage.Remove("Password");
                }

                var db = new SQLiteConnection(App.pstrDBFilePath);
                db.CreateTable<UserAccount>();

                // Remove existing account
                db.Delete(ua);

                // Insert returns the number of rows added, so 0 means nothing was stored.
                var rows = db.Insert(ua);

                db.Close();

                if (rows > 0)
                {

                    await DisplayAlert("Account Created", "You are now logged in", "OK");

                    // Replacing the root page drops this page from navigation, so Back cannot
                    // return to registration.
                    Application.Current.MainPage = new NavigationPage(new MainPage());

                }
                else {
                    await DisplayAlert("Error", "Failed to login", "OK");
                }

            }
        }

        void ClearAllFields()
        {
            txtEmail.Text = "";
            txtPassword.Text = "";
            txtRepeatPassword.Text = "";
            txtDisplayName.Text = "";
            chkRememberLoginDetails.IsChecked = false;
        }


        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // OnAppearing adds the handler again when the page comes back.
            Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;
        }


        /// <summary>
        /// Runs the same label check on each network change while the page is shown.
        /// </summary>
        void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {

            CheckConnection();

        }

        void HandleTextField_Changed(object sender, EventArgs e)
        {

            // Any edit clears the earlier error list so stale messages do not stay on screen.
            lblErrorMessages.IsVisible = false;
            lblErrorMessages.Text = "";

        }


    }
}
