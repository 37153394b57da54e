/*
 * Drives the account screens end to end through AppSession. Each test starts a fresh app with its
 * own SQLite file, types into entries and clicks buttons on the headless host, then waits for the
 * text the page shows. Results are checked in three places: the rendered screen, the alerts the
 * host has recorded, and either the UserAccount row read back through AppSession.Query or the
 * shared backend state for reset mails and suggestions. Tests that need a logged-in user call
 * AppSession.LogIn, which first adds a new user to the backend. Most flows click once through
 * ClickWhileServerDown before the successful click, so a failed request is shown and the form
 * still works afterwards.
 */
using System;
using System.Linq;
using TordeNia.Models;
using Xamarin.Forms;
using Xunit;

namespace TordeNia.Tests
{
    public class AccountTests
    {
        /// <summary>
        /// Reads the account row with Id 1 from this session's database file. SingleOrDefault
        /// returns null when no row is stored, which the logout test relies on.
        /// </summary>
        private static UserAccount Account(AppSession objSession)
        {
            return objSession.Query(conn => conn.Query<UserAccount>("select * from UserAccount where Id=1").SingleOrDefault());
        }

        [Fact]
        public void RegisterChecksTheFieldsShowsTheServersRefusalAndLogsInOnSuccess()
        {
            AppSession objSession = new AppSession();
            objSession.Host.Toolbar("Login/Register");
            objSession.Host.SelectTab("Register");
            objSession.Host.Type(objSession.Host.Entry("E-mail Address"), "felix@cia.example");
            objSession.Host.Type(objSession.Host.Entry("Password"), "short");
            objSession.Host.Type(objSession.Host.Entry("Display Name (Visible to other users)"), "Fe,lix");

            // The first click sends a short password, no repeated password and a comma in the
            // name, so all five field messages show together, in the order the expected text lists
            // them.
            objSession.Host.Click(objSession.Host.Button("Register"));
            objSession.WaitForScreen("Label: Password length must be greater than 8 characters | Password must include at least 1 uppercase character | Password must include at least 1 number | Passwords don't match | Display Name must not contain a comma");

            // With the fields now valid, the test expects the refusal to come from the server,
            // because the address typed earlier is already registered on the backend.
            objSession.Host.Type(objSession.Host.Entry("Password"), "Leiter0077");
            objSession.Host.Type(objSession.Host.Entry("Repeat Password"), "Leiter0077");
            objSession.Host.Type(objSession.Host.Entry("Display Name (Visible to other users)"), "Felix");
            objSession.Host.Click(objSession.Host.Button("Register"));
            objSession.WaitForScreen("Label: This e-mail address is registered already");

            // The eight hex digits from a new Guid make the address unused on each run, since all
            // tests in the process share the backend's state.
            string strEmail = "bond" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@mi6.example";
            objSession.Host.Type(objSession.Host.Entry("E-mail Address"), strEmail);
            // The failed attempt comes first, so the next click shows that a 404 leaves the form
            // usable.
            objSession.ClickWhileServerDown(objSession.Host.Button("Register"));
            objSession.Host.Click(objSession.Host.Button("Register"));
            // Success replaces the Login/Register item with the logged-in toolbar items.
            objSession.WaitForScreen("Toolbar: My Profile | Add Location | twitter.png | information.png | Logout");
            Assert.Equal("Account Created", objSession.Host.Alerts.Last().Title);
            UserAccount objAccount = Account(objSession);
            // Registering logs in without Remember, so the stored row holds LoggedIn 1 and
            // Remember 0.
            Assert.Equal((strEmail, "Felix", 1, 0), (objAccount.Email, objAccount.DisplayName, objAccount.LoggedIn, objAccount.Remember));
        }

        [Fact]
        public void LoginRefusesEmptyFieldsAndAWrongPasswordAndRememberFillsTheFieldsNextTime()
        {
            AppSession objSession = new AppSession();
            objSession.Host.Toolbar("Login/Register");
            // On a fresh app both fields are empty, so one click shows both messages.
            objSession.Host.Click(objSession.Host.Button("Login"));
            objSession.WaitForScreen("Label: E-mail Address is empty | Password is empty");
            objSession.Host.Type(objSession.Host.Entry("E-mail Address"), "felix@cia.example");
            objSession.Host.Type(objSession.Host.Entry("Password"), "Wrong0001");
            objSession.Host.Click(objSession.Host.Button("Login"));
            objSession.WaitForScreen("Label: The password is wrong");
            objSession.ClickWhileServerDown(objSession.Host.Button("Login"));
            // GoBack returns to the main page, where LogIn looks for the Login/Register item.
            objSession.Host.GoBack();

            string strEmail = objSession.LogIn(blnRemember: true);
            // The remembered password is not kept in the database.
            Assert.True(string.IsNullOrEmpty(Account(objSession).Password));
            // Logging out and opening the form again is what reads the remembered values back: the
            // e-mail, the password LogIn always uses, and the ticked box.
            objSession.Host.Toolbar("Logout");
            objSession.Host.Toolbar("Login/Register");

            Assert.Equal(strEmail, objSession.Host.Entry("E-mail Address").Text);
            Assert.Equal("Secret007", objSession.Host.Entry("Password").Text);
            Assert.True(objSession.Host.Find<CheckBox>().IsChecked);
        }

        [Fact]
        public void ResetPasswordRefusesAnEmptyAddressAndShowsTheServersAnswer()
        {
            AppSession objSession = new AppSession();
            objSession.Host.Toolbar("Login/Register");
            // An empty address is refused with a label on the form.
            objSession.Host.Click(objSession.Host.Button("Reset Password"));
            objSession.WaitForScreen("Label: E-mail Address is empty");

            objSession.Host.Type(objSession.Host.Entry("E-mail Address"), "nobody@mi6.example");
            objSession.Host.Click(objSession.Host.Button("Reset Password"));
            objSession.WaitForScreen("Label: No account has this e-mail address");
            objSession.ClickWhileServerDown(objSession.Host.Button("Reset Password"));

            objSession.Host.Type(objSession.Host.Entry("E-mail Address"), "moneypenny@mi6.example");
            objSession.Host.Click(objSession.Host.Button("Reset Password"));
            // Success is reported as an alert, and the backend records the address it mailed.
            objSession.WaitForScreen("Last alert: Password Reset Link Sent");
            Assert.Contains("moneypenny@mi6.example", AppSession.Server.ResetMails);
        }

        [Fact]
        public void LogoutKeepsARememberedAccountRowAndDeletesAnyOther()
        {
            AppSession objSession = new AppSession();
            objSession.LogIn(blnRemember: true);
            objSession.Host.Toolbar("Logout");
            // With Remember ticked, logout keeps the row and sets LoggedIn to 0 while Remember
            // stays 1.
            objSession.WaitForScreen("Login/Register");
            Assert.Equal((0, 1), (Account(objSession).LoggedIn, Account(objSession).Remember));

            // The film page's toolbar logs out the same way.
            objSession.LogIn(blnRemember: false);
            objSession.Host.SelectRow("Skyfall");
            objSession.WaitForScreen("Label: Skyfall locations");
            objSession.Host.Toolbar("Logout");
            objSession.WaitForScreen("| Login/Register");
            // Without Remember the row is deleted, so Account returns null.
            Assert.Null(Account(objSession));
        }

        [Fact]
        public void EditProfileEnablesUpdateOnAChangeWithTheCurrentPasswordAndUpdatesTheAccount()
        {
            AppSession objSession = new AppSession();
            objSession.LogIn(blnRemember: true);
            objSession.Host.Toolbar("My Profile");
            Button objUpdate = objSession.Host.Button("Update Account Details");
            // Update starts disabled, and changing the name alone does not enable it; only typing
            // the current password does.
            Assert.False(objUpdate.IsEnabled);

            objSession.Host.Type(objSession.Host.Entry("Display Name (Visible to other users)"), "Double O");
            Assert.False(objUpdate.IsEnabled);
            objSession.Host.Type(objSession.Host.Entry("Current Password To Confirm Changes"), "Wrong0001");
            Assert.True(objUpdate.IsEnabled);
            // The button enables even with a wrong current password, so the password is checked
            // when the button is clicked.
            objSession.Host.Click(objUpdate);
            objSession.WaitForScreen("Label: The current password is wrong");

            // Filling the new-password fields brings in the same length rule that Register uses.
            objSession.Host.Type(objSession.Host.Entry("New Password"), "weak");
            objSession.Host.Type(objSession.Host.Entry("Repeat New Password"), "weak");
            objSession.Host.Click(objUpdate);
            objSession.WaitForScreen("Label: Password length must be greater than 8 characters");

            // Emptying both new-password fields leaves only the name change, sent with the correct
            // current password.
            objSession.Host.Type(objSession.Host.Entry("New Password"), "");
            objSession.Host.Type(objSession.Host.Entry("Repeat New Password"), "");
            objSession.Host.Type(objSession.Host.Entry("Current Password To Confirm Changes"), "Secret007");
            objSession.ClickWhileServerDown(objUpdate);
            objSession.Host.Click(objUpdate);
            objSession.WaitForScreen("Last alert: Account Details Updated");
            Assert.Equal("Double O", Account(objSession).DisplayName);

            // Only the name changed, so the remembered password is still filled in.
            objSession.Host.GoBack();
            objSession.Host.Toolbar("Logout");
            objSession.Host.Toolbar("Login/Register");
            Assert.Equal("Secret007", objSession.Host.Entry("Password").Text);
        }

        [Fact]
        public void SuggestALocationNeedsALoginAndAFilledFormAndIsReceived()
        {
            AppSession objSession = new AppSession();
            // Logged out, the Add Location item answers with an alert instead of opening the form.
            objSession.Host.Toolbar("Add Location");
            objSession.WaitForScreen("Last alert: Suggest New Location: Please login or register");

            objSession.LogIn();
            objSession.Host.Toolbar("Add Location");
            objSession.Host.Click(objSession.Host.Button("Submit"));
            objSession.WaitForScreen("Label: Please fill out the form to suggest a location");

            // A title alone is enough for the form to be sent.
            objSession.Host.Type(objSession.Host.Entry("Location Title"), "Blofeld's lair, Piz Gloria");
            objSession.ClickWhileServerDown(objSession.Host.Button("Submit"));
            objSession.Host.Click(objSession.Host.Button("Submit"));
            // On success the app returns to the main tabs, and the backend holds the suggestion
            // under its "title" key.
            objSession.WaitForScreen("Tabs: [Movies]");
            Assert.Equal("Suggestion Received", objSession.Host.Alerts.Last().Title);
            Assert.Contains(AppSession.Server.Suggestions, objSuggestion => objSuggestion["title"] == "Blofeld's lair, Piz Gloria");
        }
    }
}
