/*
 * Code-behind for a tabbed page whose only logic is loading its compiled XAML layout when the page
 * is constructed.
 */
using System.Net.Http;
using System.Security.Cryptography;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SQLite;
using TordeNia.Models;

namespace TordeNia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginRegisterPage : TabbedPage
    {
        public LoginRegisterPage()
        {
            InitializeComponent();
        }
    }
}
