using System;
using System.Globalization;
using System.IO;
using System.Linq;
using HeadlessHost;
using SQLite;
using Xamarin.Essentials;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TordeNia.Tests
{
    // One run of the app as the device starts it: a new SQLite file, `new App(path)` on the headless host.
    public sealed class AppSession
    {
        // The backend stand-in, started once on a free 127.0.0.1 port; its state is shared by the tests.
        private static readonly (Microsoft.AspNetCore.Builder.WebApplication objApp, Backend.State objState) objServer = Backend.Server.Start(0);

        // strCulture is the device's language, such as "de-DE"; the default is the invariant culture.
        public AppSession(bool blnOnline = true, string strCulture = "")
        {
            Host = Host.Start();
            ServerDown = false;
            Host.Run(() =>
            {
                CultureInfo.CurrentCulture = new CultureInfo(strCulture);
                // The tests share one process; the earlier app's pages would otherwise hear this change.
                HeadlessDevice.EndApp();
                HeadlessDevice.SetOnline(blnOnline);
            });
            DBFilePath = Path.Combine(Path.GetTempPath(), "tordenia-" + Guid.NewGuid().ToString("N") + ".db3");
            // A new process starts with no session user; the tests share one process.
            LocationDetailsTabHolderPage.objCurrentUser = new Models.UserAccount();
            Host.Show(Host.Run(() => new App(DBFilePath)));
        }

        public static Backend.State Server => objServer.objState;

        // While true, every request the app makes is answered with an error status (404).
        public static bool ServerDown
        {
            set => App.pstrServerUrl = objServer.objApp.Urls.First() + (value ? "/down" : "");
        }

        public Host Host { get; }
        public string DBFilePath { get; }

        public T Query<T>(Func<SQLiteConnection, T> query)
        {
            using (SQLiteConnection conn = new SQLiteConnection(DBFilePath))
            {
                return query(conn);
            }
        }

        // A new account on the backend, logged in through the Login tab; returns its e-mail.
        public string LogIn(bool blnRemember = false)
        {
            string strEmail = "agent" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@mi6.example";
            lock (Server)
            {
                Server.Users.Add(new Backend.User { Email = strEmail, Password = "Secret007", DisplayName = "Agent" });
            }
            Host.Toolbar("Login/Register");
            Host.Type(Host.Entry("E-mail Address"), strEmail);
            Host.Type(Host.Entry("Password"), "Secret007");
            Host.Check(Host.Find<Xamarin.Forms.CheckBox>(), blnRemember);
            Host.Click(Host.Button("Login"));
            WaitForScreen("Logout");
            return strEmail;
        }

        // Clicks the button while the server is down, and waits for the page to show the failure.
        public void ClickWhileServerDown(Xamarin.Forms.Button objButton)
        {
            ServerDown = true;
            Host.Click(objButton);
            WaitForScreen("Label: Response status code does not indicate success: 404");
            ServerDown = false;
        }

        // Waits until a label starting with the text is shown, and returns it.
        public Xamarin.Forms.Label Label(string strStartsWith)
        {
            WaitForScreen("Label: " + strStartsWith);
            return Host.Label(strStartsWith);
        }

        // Waits until the screen holds the text; fails with the screen otherwise.
        public string WaitForScreen(string strText, int intTimeoutMs = 10000)
        {
            Assert.True(Host.WaitFor(() => Host.Screen().Contains(strText), intTimeoutMs), "Waited for \"" + strText + "\" on:\n" + Host.Screen());
            return Host.Screen();
        }
    }
}
