using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TordeNia
{
    public partial class App : Application
    {
        /// <summary>
        /// Static, so it stays null unless the path-taking constructor runs.
        /// </summary>
        public static string pstrDBFilePath;

        public App()
        {
            this.InitializeComponent();
            this.MainPage = (Page) new NavigationPage((Page) new MainPage());
        }

        public App(string strDBFilePath)
        {
            this.InitializeComponent();
            this.MainPage = (Page) new NavigationPage((Page) new MainPage());
            // Assigned only after MainPage is built, so MainPage's constructor still sees the
            // earlier value, which is null on first launch.
            App.pstrDBFilePath = strDBFilePath;
        }

        protected override void OnStart()
        {
        }

        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {
        }
    }
}
