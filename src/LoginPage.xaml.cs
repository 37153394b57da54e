/*
 * Runs a login screen. When the page appears it fills in remembered credentials, and it checks
 * that the e-mail and password fields are filled. It sends both values to the server as query
 * parameters and reads back a comma-separated reply whose first field is "1" on success. On
 * success it saves the returned user as row Id 1 in the local SQLite table, saves or clears the
 * remembered password in secure storage, and replaces the app's main page. A connectivity handler,
 * attached in OnAppearing and detached in OnDisappearing, fades a connection label in or out, and
 * the forgot-password button uses the same reply format against a reset endpoint.
 */
using TordeNia.Models;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TordeNia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : ContentPage
    {
        /// <summary>
        /// One client serves both the login and reset requests for the page's lifetime.
        /// </summary>
        private HttpClient client = new HttpClient();
        /// <summary>
        /// Reused across login attempts, with its fields overwritten on each success before it is
        /// written to the database.
        /// </summary>
        UserAccount objUser = new UserAccount();
        public LoginPage()
        {
            InitializeComponent();
        }
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;
            // The event fires only on changes, so this call sets the label for the state at the
            // moment the page appears.
            CheckConnection();
            using (SQLiteConnection conn = new SQLiteConnection(App.pstrDBFilePath))
            {
                // Creates the table if it is missing, so the query below does not fail on first
                // run.
                conn.CreateTable<UserAccount>();
                // SendLoginDetails only ever writes Id 1, so this finds the single remembered
                // account, if one was saved.
                List<UserAccount> objUsers = conn.Query<UserAccount>("select * from UserAccount where Id=1 and Remember=1");
                conn.Close();
                if (objUsers.Count() > 0)
                {
                    txtEmail.Text = objUsers[0].Email;
                    // The remembered password is kept in the device's secure storage, not in the
                    // database.
                    txtPassword.Text = await SecureStorage.GetAsync("Password");
                    chkRememberLoginDetails.IsChecked = true;
                }
            }
        }
        private void CheckConnection()
        {
            // The label fades to opacity 0 while connected and to 1 while offline; the
            // continuations do nothing.
            if (MainPage.objNetConnection.CheckNetConnection())
                lblConnection.FadeTo(0, 250).ContinueWith(result =>
                {
                    return;
                });
            else
                lblConnection.FadeTo(1, 250).ContinueWith(result =>
                {
                    return;
                });
        }
        private async void BtnSubmitLogin_Clicked(object sender, EventArgs e)
        {
            // Errors are collected, so when both fields are empty both lines show at once.
            string strErrors = "";
            if (string.IsNullOrWhiteSpace(txtEmail.Text))
                strErrors += "E-mail Address is empty\r\n";
            if (string.IsNullOrWhiteSpace(txtPassword.Text))
                strErrors += "Password is empty\r\n";
            if (strErrors != "")
            {
                lblErrorMessages.Text = strErrors;
                lblErrorMessages.IsVisible = true;
                return;
            }
            // When offline nothing is sent, and only the connection label tells the user why.
            if (MainPage.objNetConnection.CheckNetConnection())
            {
                // A failed request or an unreadable reply is shown like the server's refusal.
                try
                {
                    await SendLoginDetails();
                }
                catch (Exception ex)
                {
                    lblErrorMessages.Text = ex.Message;
                    lblErrorMessages.IsVisible = true;
                }
            }
        }
        private async System.Threading.Tasks.Task SendLoginDetails()
        {
            // Both values are URL-escaped so that characters such as & or + in a password do not
            // split the query string.
            string strContent = await client.GetStringAsync(App.pstrServerUrl + "/app/login.php?&username=" + Uri.EscapeDataString(txtEmail.Text) + "&password=" + Uri.EscapeDataString(txtPassword.Text) + "");
            List<string> strReturn = strContent.Split(',').ToList();
            if (strReturn[0] != "1")
            {
                lblErrorMessages.Text = strReturn[1];
                lblErrorMessages.IsVisible = true;
                return;
            }
            // Id 1 is the row that OnAppearing looks up.
            objUser.Id = 1;
            objUser.DisplayName = strReturn[1];
            objUser.Email = strReturn[2];
            objUser.LoggedIn = 1;
            objUser.SessionID = strReturn[3];
            if (chkRememberLoginDetails.IsChecked)
            {
                await SecureStorage.SetAsync("Password", txtPassword.Text);
                objUser.Remember = 1;
            }
            else
            {
                objUser.Remember = 0;
                // Without Remember, the stored password and both text fields are cleared, so
                // nothing is refilled next time.
                objUser.Password = "";
                SecureStorage.Remove("Password");
                txtEmail.Text = "";
                txtPassword.Text = "";
            }
            using (SQLiteConnection conn = new SQLiteConnection(App.pstrDBFilePath))
            {
                conn.CreateTable<UserAccount>();
                // Removing the matching stored row before inserting leaves one account row,
                // holding this login's values.
                conn.Delete(objUser);
                conn.Insert(objUser);
                conn.Close();
            }
            // Replacing MainPage rather than pushing a page removes the login page from the
            // navigation stack.
            Application.Current.MainPage = new NavigationPage(new MainPage());
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // OnAppearing adds the handler again when the page comes back.
            Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;
        }
        private void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            CheckConnection();
        }
        /// <summary>
        /// Any edit to a field hides the previous error.
        /// </summary>
        private void HandleTextField_Changed(object sender, EventArgs e)
        {
            lblErrorMessages.IsVisible = false;
            lblErrorMessages.Text = "";
        }
        private async void BtnForgotPassword_Clicked(object sender, EventArgs e)
        {
            // A reset needs only the e-mail address.
            string strErrors = "";
            if (string.IsNullOrWhiteSpace(txtEmail.Text))
                strErrors += "E-mail Address is empty\r\n";
            if (strErrors != "")
            {
                lblErrorMessages.Text = strErrors;
                lblErrorMessages.IsVisible = true;
                return;
            }
            if (MainPage.objNetConnection.CheckNetConnection())
            {
                try
                {
                    await RequestResetPassword();
                }
                catch (Exception ex)
                {
                    lblErrorMessages.Text = ex.Message;
                    lblErrorMessages.IsVisible = true;
                }
            }
        }
        private async System.Threading.Tasks.Task RequestResetPassword()
        {
            // The reply has the same layout as the login reply, with the message in the second
            // field on failure.
            string strContent = await client.GetStringAsync(App.pstrServerUrl + "/app/request-password-reset.php?email=" + Uri.EscapeDataString(txtEmail.Text));
            List<string> strReturn = strContent.Split(',').ToList();
            if (strReturn[0] != "1")
            {
                lblErrorMessages.Text = strReturn[1];
                lblErrorMessages.IsVisible = true;
                return;
            }
            // This is reached only when the status field is "1".
            await DisplayAlert("Password Reset Link Sent", "A password reset link has been e-mailed to you. ", "OK");
        }
    }
}
