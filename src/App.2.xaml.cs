using System;
using System.IO;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.InAppBilling;

namespace TordeNia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        /// <summary>
        /// SQLite's native provider is initialised here, before MainPage is built, because MainPage
        /// opens database connections when it appears.
        /// </summary>
        public App()
        {
            InitializeComponent();

            SQLitePCL.Batteries_V2.Init();

            // Only the presence of the "licence" file in the personal folder counts; its contents
            // are never read. The flag is set before MainPage exists.
            if (File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "licence")))
            {
                TordeNia.MainPage.blnFullVersion = true;
            }
            else
            {
                TordeNia.MainPage.blnFullVersion = false;
            }

            MainPage = new MainPage();
        }

        public static string pstrDBFilePath = string.Empty;

        protected override void OnStart()
        {
            // Handle when your app starts
        }

        protected override void OnSleep()
        {
            // Handle when your app sleeps
        }

        protected override void OnResume()
        {
            // Handle when your app resumes
        }
    }
}
