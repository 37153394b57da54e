using System;
using System.IO;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TordeNia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        /// <summary>
        /// Static, so it stays null unless the path-taking constructor runs.
        /// </summary>
        public static string pstrDBFilePath;

        /// <summary>
        /// The backend's base address; every backend address in the app is built from it.
        /// </summary>
        public static string pstrServerUrl = "https://app.filmsites.example";

        /// <summary>
        /// SQLite's native provider is initialised here, before MainPage is built, because MainPage
        /// opens database connections when it appears.
        /// </summary>
        public App()
        {
            this.InitializeComponent();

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

            this.MainPage = new NavigationPage(new MainPage());
        }

        public App(string strDBFilePath) : this()
        {
            // Assigned only after MainPage is built, so MainPage's constructor still sees the
            // earlier value, which is null on first launch.
            App.pstrDBFilePath = strDBFilePath;
        }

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
