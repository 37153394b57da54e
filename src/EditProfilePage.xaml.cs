/*
 * Lets the user edit the account saved in a local SQLite file: OnAppearing loads the row with Id=1
 * into the form, and text-change and connectivity events re-check the fields so the submit button
 * is enabled only while there is a valid change and the current password is filled in. On submit
 * the input is validated and sent to the server as a GET query. A reply starting with "1" is
 * copied into the local row and secure storage. When online, the connection check also loads a
 * banner advert unless the full version was bought.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Net.Http;
using Net = System.Net;
using TordeNia.Models;

namespace TordeNia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditProfilePage : ContentPage
    {
        /// <summary>
        /// Stays false until OnAppearing has filled the fields, so CheckFieldsChanged does nothing
        /// during loading and the button stays disabled.
        /// </summary>
        bool blnEnableFieldChangeCheck;
        /// <summary>
        /// Callers reset this to false before calling CheckFieldsChanged, because that method only
        /// sets it when one of its conditions matches.
        /// </summary>
        bool blnChangesDetected;

        HttpClient client = new HttpClient();
        /// <summary>
        /// Holds at most the row with Id=1. The change check and the submit read index 0.
        /// </summary>
        List<UserAccount> lstUsers = new List<UserAccount>();

        public EditProfilePage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Check network connectivity and adjust display accordingly
            Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;

            // The using block disposes the connection, so no database handle stays open while the
            // page is shown.
            using (SQLiteConnection conn = new SQLiteConnection(App.pstrDBFilePath, true))
            {
                //Create tables if they don't exist
                conn.CreateTable<UserAccount>();

                //Get user first
                lstUsers = conn.Query<UserAccount>("select * from UserAccount where Id=1");
            }

            // When no row exists the fields keep whatever they already contain.
            if (lstUsers.Count() > 0)
            {
                txtEmail.Text = lstUsers[0].Email;
                txtDisplayName.Text = lstUsers[0].DisplayName;

                // Remember is kept as an integer flag. Any value other than 1 leaves the box
                // unchecked.
                if (lstUsers[0].Remember == 1)
                {
                    chkRememberLoginDetails.IsChecked = true;
                }
                else
                {
                    chkRememberLoginDetails.IsChecked = false;
                }
            }

            // Runs before the flag below is set, so here the change check does nothing and only
            // the offline notice and adverts are handled.
            CheckConnection();

            // Set last so the loading steps above leave the submit button disabled.
            blnEnableFieldChangeCheck = true;
        }

        private void CheckConnection()
        {
            // Called from OnAppearing and again on each connectivity change.
            if (MainPage.objNetConnection.CheckNetConnection())
            {
                //Hide the offline notice
                lblConnection.FadeTo(0, 250).ContinueWith(result =>
                {
                });

                blnChangesDetected = false;

                CheckFieldsChanged();

                // This branch only enables the button. A disabled button stays disabled until an
                // edit passes the check.
                if (blnChangesDetected && !String.IsNullOrWhiteSpace(txtOldPassword.Text))
                {
                    btnSubmitProfileUpdate.IsEnabled = true;
                }
 
                // Adverts are only loaded while a connection is available.
                ShowAdsCheck();
            }
            else
            {
                //Show the offline notice
                lblConnection.FadeTo(1, 250).ContinueWith(result =>
                {
                });

                // Being offline always disables submit, whatever the fields hold.
                btnSubmitProfileUpdate.IsEnabled = false;
            }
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
        /// The three change tests run before the three blocking tests, so a block always wins.
        /// Example: clearing Display Name makes it differ from the stored value and sets true, then
        /// the empty-name test sets it back to false. Reads lstUsers[0], so it relies on the row
        /// loaded in OnAppearing.
        /// </summary>
        private void CheckFieldsChanged()
        {
            if (blnEnableFieldChangeCheck)
            {
                if ((lstUsers[0].Remember == 1 && chkRememberLoginDetails.IsChecked == false) || (lstUsers[0].Remember == 0 && chkRememberLoginDetails.IsChecked == true))
                {
                    blnChangesDetected = true;
                }

                if (txtEmail.Text != lstUsers[0].Email || txtDisplayName.Text != lstUsers[0].DisplayName)
                {
                    blnChangesDetected = true;
                }

                // Matching is not checked here. The new and repeated passwords only need text to
                // count as a change, and the submit handler compares them.
                if (!String.IsNullOrWhiteSpace(txtNewPassword.Text) && !String.IsNullOrWhiteSpace(txtRepeatPassword.Text))
                {
                    blnChangesDetected = true;
                }

                //If a block of required fields is empty, don't allow submit
                if (String.IsNullOrWhiteSpace(txtNewPassword.Text) ^ String.IsNullOrWhiteSpace(txtRepeatPassword.Text))
                {
                    // Example: New Password "Abc12345" with Repeat empty gives false XOR true, so
                    // submit is blocked.
                    blnChangesDetected = false;
                }

                if (String.IsNullOrWhiteSpace(txtEmail.Text))
                {
                    blnChangesDetected = false;
                }

                if (String.IsNullOrWhiteSpace(txtDisplayName.Text))
                {
                    blnChangesDetected = false;
                }
            }
        }

        /// <summary>
        /// Any edit clears earlier error text. The button is enabled or disabled from scratch each
        /// time, and every submit needs the current password.
        /// </summary>
        private void HandleTextField_Changed(object sender, System.EventArgs e)
        {
            lblErrorMessages.IsVisible = false;
            lblErrorMessages.Text = "";

            blnChangesDetected = false;

            CheckFieldsChanged();

            if (blnChangesDetected && !String.IsNullOrWhiteSpace(txtOldPassword.Text))
            {
                btnSubmitProfileUpdate.IsEnabled = true;
            }
            else
            {
                btnSubmitProfileUpdate.IsEnabled = false;
            }
        }

        /// <summary>
        /// Each validation problem is appended as its own CRLF-ended line, so all problems are
        /// shown together and nothing is sent while any remain.
        /// </summary>
        private async void BtnSubmitProfileUpdate_Clicked(object sender, EventArgs e)
        {
            lblErrorMessages.IsVisible = false;
            lblErrorMessages.Text = "";
            string strErrors = "";

            if (String.IsNullOrWhiteSpace(txtEmail.Text))
            {
                strErrors += "E-mail Address is empty\r\n";
            }
            else
            {
                if (txtEmail.Text.Contains(","))
                {
                    strErrors += "E-mail addresses cannot contain a comma\r\n";
                }
            }

            // The password rules apply only when a new password is entered. A blank New Password
            // skips them all.
            if (!String.IsNullOrWhiteSpace(txtNewPassword.Text))
            {
                if (txtNewPassword.Text.Length < 8)
                {
                    strErrors += "Password length must be greater than 8 characters\r\n";
                }

                if (txtNewPassword.Text.Any(char.IsUpper) is false)
                {
                    strErrors += "Password must include at least 1 uppercase character\r\n";
                }

                if (txtNewPassword.Text.Any(char.IsDigit) is false)
                {
                    strErrors += "Password must include at least 1 number\r\n";
                }

                if (txtNewPassword.Text.Contains(","))
                {
                    strErrors += "Password must not contain a comma\r\n";
                }

                if (txtNewPassword.Text != txtRepeatPassword.Text)
                {
                    strErrors += "Passwords don't match\r\n";
                }
            }

            if (String.IsNullOrWhiteSpace(txtDisplayName.Text))
            {
                strErrors += "Display Name is empty\r\n";
            }
            else
            {
                if (txtDisplayName.Text.Contains(","))
                {
                    strErrors += "Display Name must not contain a comma\r\n";
                }
            }

            if (strErrors != "")
            {
                lblErrorMessages.Text = strErrors;
                lblErrorMessages.IsVisible = true;
            }
            else
            {
                // When offline, a valid submit sends nothing and shows no message.
                if (MainPage.objNetConnection.CheckNetConnection())
                {
                    // A failed request or an unreadable reply is shown like the server's refusal.
                    try
                    {
                        await SendAccountDetails();
                    }
                    catch (Exception ex)
                    {
                        lblErrorMessages.Text = ex.Message;
                        lblErrorMessages.IsVisible = true;
                    }
                }
            }
        }

        private async System.Threading.Tasks.Task SendAccountDetails()
        {
            // Every field except the session ID is percent-escaped, and null fields become empty
            // strings. The passwords travel in the query string of the GET request.
            string strURI = App.pstrServerUrl + "/app/update-account-details.php?&email=" + Uri.EscapeDataString(txtEmail.Text ?? "") + "&opassword=" + Uri.EscapeDataString(txtOldPassword.Text ?? "") + "&npassword=" + Uri.EscapeDataString(txtNewPassword.Text ?? "") + "&displayname=" + Uri.EscapeDataString(txtDisplayName.Text ?? "") + "&session=" + lstUsers[0].SessionID;

            var strContent = await client.GetStringAsync(strURI);

            // The reply is a list of fields separated by "<fieldend>". A first field of "1" means
            // success, otherwise the second field holds the message to show.
            List<string> strArr = strContent.Split(new[] { "<fieldend>" }, StringSplitOptions.None).ToList();

            if (strArr[0] == "1")
            {
                using (SQLiteConnection conn = new SQLiteConnection(App.pstrDBFilePath, true))
                {
                    conn.CreateTable<UserAccount>();

                    // strPassword is never changed, so the local Password column is always written
                    // as empty. A remembered password is kept only in secure storage.
                    string strRemember = "0";
                    string strPassword = "";

                    if (chkRememberLoginDetails.IsChecked == true)
                    {
                        strRemember = "1";
                        // The remembered password goes to the device's secure storage: the new one
                        // when it is changed, else the current one that confirmed the change.
                        await SecureStorage.SetAsync("Password", String.IsNullOrWhiteSpace(txtNewPassword.Text) ? txtOldPassword.Text : txtNewPassword.Text);
                    }
                    else
                    {
                        SecureStorage.Remove("Password");
                    }

                    //Update Account
                    string strSQL = "update UserAccount set DisplayName=?, Email=?, Remember=?, Password=? where Id=1";

                    // Query runs the update and its returned list is ignored. lstUsers is not
                    // reloaded, so later change checks compare against the values loaded in
                    // OnAppearing.
                    conn.Query<UserAccount>(strSQL, txtDisplayName.Text, txtEmail.Text, strRemember, strPassword);

                    await DisplayAlert("Account Details Updated", "Your account details have been updated. ", "OK");
                }
                
            }
            else
            {
                // A reply with no "<fieldend>" makes this index throw.
                // BtnSubmitProfileUpdate_Clicked catches that and shows the exception message.
                lblErrorMessages.Text = strArr[1];
                lblErrorMessages.IsVisible = true;
            }
        }

        private void BannerAd_Tapped(object sender, EventArgs e)
        {
            // An empty link leaves the banner inactive, as does having no connection.
            if (MainPage.objNetConnection.CheckNetConnection() && MainPage.objAdvert.Link != "")
            {
                // The case-sensitive prefix test sends "http…" links to the external browser. Any
                // other non-empty link opens the purchase page.
                if (MainPage.objAdvert.Link.StartsWith("http", StringComparison.Ordinal))
                {
                    Launcher.OpenAsync(MainPage.objAdvert.Link);
                }
                else
                {
                    Navigation.PushAsync(new PurchaseFullVersionPage());
                }
            }
        }

        /// <summary>
        /// Check the full version wasn't purchased before showing adverts
        /// </summary>
        private async void ShowAdsCheck()
        {
            // The purchase result is stored in a static on MainPage, so other pages read the same
            // flag.
            MainPage.blnFullVersion = await MainPage.objAdvert.WasItemPurchased("full_version");

            if (MainPage.blnFullVersion)
            {
                ShowAds(false);
            }
            else
            {
                ShowAds(true);
            }
        }

        /// <summary>
        /// The product price is requested before the connection test, and the banner becomes
        /// visible only after its content has been filled in.
        /// </summary>
        private async void ShowAds(bool show)
        {
            if (show == true)
            {
                //Get the product pricing
                await MainPage.objAdvert.GetProductPrice();

                if (MainPage.objNetConnection.CheckNetConnection())
                {
                    await UpdateBanner();
                    BannerAd.IsVisible = true;
                }
            }
            else
            {
                BannerAd.IsVisible = false;
            }
        }

        private async System.Threading.Tasks.Task UpdateBanner()
        {
            await MainPage.objAdvert.GetAdDetails();

            // Each advert part is shown only when it is non-empty and cleared otherwise, so
            // content from an earlier advert does not remain.
            if (MainPage.objAdvert.Header != "")
            {
                LblHeader.Text = MainPage.objAdvert.Header;
                LblHeader.IsVisible = true;
            }
            else
            {
                LblHeader.Text = "";
                LblHeader.IsVisible = false;
            }

            if (MainPage.objAdvert.ImageHeaderPath != "")
            {
                ImgHeader.Source = MainPage.objAdvert.ImageHeaderPath;
                ImgHeader.IsVisible = true;
            }
            else
            {
                ImgHeader.Source = "";
                ImgHeader.IsVisible = false;
            }

            if (MainPage.objAdvert.MainText != "")
            {
                LblMainText.Text = MainPage.objAdvert.MainText;
                LblMainText.IsVisible = true;
            }
            else
            {
                LblMainText.Text = "";
                LblMainText.IsVisible = false;
            }

            // The colour string from the advert details is parsed as a hex colour on each update.
            BannerAd.BackgroundColor = Color.FromHex(MainPage.objAdvert.BackgroundColour);
        }
    }
}
