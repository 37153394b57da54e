/*
 * Shows the visit logs for the current bond location, fetched from the server as delimited text
 * and parsed into VisitLog rows in an observable collection bound to the list view. A reload
 * happens on first appearance or a connectivity change while the list is empty, on a
 * "RefreshVisitLogs" message, and after a successful delete. The request keys come from shared
 * statics on LocationDetailsTabHolderPage: the current bond location and the current user's
 * session. Each connectivity check also fades an offline label and decides whether to show the
 * banner advert. Pushes to other pages clear LocationDetailsTabHolderPage.blnRunOnDisappearingCode
 * around the push and set it again afterwards.
 */
using TordeNia.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TordeNia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class VisitLogPage : ContentPage
    {
        /// <summary>
        /// Bound once as ItemsSource and never replaced, so every refresh goes through Clear and
        /// Add and the list view follows through change notifications.
        /// </summary>
        private readonly ObservableCollection<VisitLog> visitLogs = new ObservableCollection<VisitLog>();
        private ObservableCollection<VisitLog> VisitLogs => visitLogs;

        /// <summary>
        /// One client serves both the list fetch and the delete request.
        /// </summary>
        private HttpClient client = new HttpClient();

        /// <summary>
        /// Scratch references for parsing; each loop pass assigns a new object before filling it.
        /// </summary>
        VisitLog objVisitLog;
        VisitLogImage objVisitLogImage;

        public VisitLogPage()
        {
            InitializeComponent();

            lstvVisitLog.ItemsSource = VisitLogs;

            // The sender must be a Page, and the message carries the location to show. When
            // offline, the message is ignored and neither the shared location nor the list
            // changes.
            MessagingCenter.Subscribe<Page, BondLocation>(this, "RefreshVisitLogs", async (sender, bondLoc) =>
            {
                if (MainPage.objNetConnection.CheckNetConnection())
                {
                    LocationDetailsTabHolderPage.objBondLocation = bondLoc;
                    await GetVisitLogs();
                }
            });
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // The handler is added each time the page appears and removed when it disappears.
            Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;
            CheckConnection();

            // Loading only when the list is empty means that coming back from a pushed page does
            // not fetch again.
            if (visitLogs.Count() < 1 && MainPage.objNetConnection.CheckNetConnection())
            {
                await GetVisitLogs();
            }
        }

        private async System.Threading.Tasks.Task GetVisitLogs()
        {
            string result;
            try
            {
                // The location id goes in as key and the session id as user, so both statics must
                // be set before this runs.
                result = await client.GetStringAsync(App.pstrServerUrl + "/app/display-visits.php?&key=" + LocationDetailsTabHolderPage.objBondLocation.Id.ToString() + "&user=" + LocationDetailsTabHolderPage.objCurrentUser.SessionID);
            }
            catch (Exception ex)
            {
                // A failed request leaves the list as it was and says why.
                await DisplayAlert("Error", ex.Message, "OK");
                return;
            }

            // The list is rebuilt from scratch, so a "0" reply below leaves it empty with the
            // error label showing.
            visitLogs.Clear();

            // Only the text before the first comma is compared: a reply such as "0,No visits"
            // counts as no logs.
            if (result.Split(',').ToList()[0] == "0")
            {
                lblError.IsVisible = true;
            }
            else
            {
                lblError.IsVisible = false;
                // Records end with "<RecordEnd>\r\n" and fields within a record with
                // "<LineEnd>\r\n"; the empty piece after the last record's end is dropped. Each
                // record must carry at least seven fields, or indexing up to [6] throws.
                var LogList = result.Split(new[] { "<RecordEnd>\r\n" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                foreach (var Log in LogList)
                {
                    // Empty fields are kept so positions stay fixed; for example, a blank visit
                    // date still sits at index 5.
                    List<string> LogFieldList = Log.Split(new[] { "<LineEnd>\r\n" }, StringSplitOptions.None).ToList();                            

                    objVisitLog = new VisitLog();
                    // A non-numeric id throws FormatException here, outside the try that wraps
                    // only the request.
                    objVisitLog.Id = Convert.ToInt32(LogFieldList[0]);
                    objVisitLog.DisplayName = LogFieldList[1];
                    objVisitLog.VisitLogText = LogFieldList[2];
                    // Only "1" marks the log as the current user's; any other value gives false.
                    if (LogFieldList[3] == "1")
                    {
                        objVisitLog.IsCurrentUserVisitLog = true;
                    }
                    else
                    {
                        objVisitLog.IsCurrentUserVisitLog = false;
                    }
                    objVisitLog.UpdatedDate = LogFieldList[4];
                    objVisitLog.VisitDate = LogFieldList[5];
                    // Empty date or text fields hide their parts of the row instead of showing
                    // blanks.
                    if (objVisitLog.VisitDate == "")
                    {
                        objVisitLog.VisitDateVisible = false;
                    }
                    else
                    {
                        objVisitLog.VisitDateVisible = true;
                    }
                    if (objVisitLog.VisitLogText == "")
                    {
                        objVisitLog.VisitLogTextVisible = false;
                    }
                    else
                    {
                        objVisitLog.VisitLogTextVisible = true;
                    }

                    if (LogFieldList[6] != "")
                    {
                        // Entries are separated by "<VisitImageEnd>\r\n" and hold a file name and
                        // a caption separated by "<VisitImageFieldEnd>\r\n". Each entry needs both
                        // fields, or rawFields[1] throws.
                        var ImageFieldList = LogFieldList[6].Split(new[] { "<VisitImageEnd>\r\n" }, StringSplitOptions.None).ToList();
                        objVisitLog.VisitLogImages = new List<VisitLogImage>();
                        int count = 0;
                        foreach (string rawUrl in ImageFieldList)
                        {
                            count++;
                            var rawFields = rawUrl.Split(new[] { "<VisitImageFieldEnd>\r\n" }, StringSplitOptions.None).ToList();

                            objVisitLogImage = new VisitLogImage();
                            objVisitLogImage.Id = 0;
                            objVisitLogImage.URL = App.pstrServerUrl + "/photos/visit/" + rawFields[0];
                            objVisitLogImage.VisitLogFK = 0;
                            // Gives the position among this log's images; for three images this
                            // yields "1/3", "2/3" and "3/3".
                            objVisitLogImage.VisitLogImageNumber = count.ToString() + "/" + ImageFieldList.Count().ToString();
                            objVisitLogImage.Caption = rawFields[1];
                            objVisitLog.VisitLogImages.Add(objVisitLogImage);

                            objVisitLog.VisitLogImagesVisible = true;
                        }
                    }
                    else
                    {
                        // With no images, a single hidden placeholder with an empty URL is added,
                        // so VisitLogImages is never null for any row.
                        objVisitLogImage = new VisitLogImage();
                        objVisitLogImage.Id = 0;
                        objVisitLogImage.URL = "";
                        objVisitLogImage.VisitLogFK = 0;
                        objVisitLogImage.Caption = "";
                        objVisitLog.VisitLogImages = new List<VisitLogImage>();
                        objVisitLog.VisitLogImages.Add(objVisitLogImage);
                        objVisitLog.VisitLogImagesVisible = false;
                    }

                    visitLogs.Add(objVisitLog);

                    using (var conn = new SQLite.SQLiteConnection(App.pstrDBFilePath))
                    {
                        // Opening the local database and calling CreateTable makes sure the
                        // CurrentVisitLogs table exists.
                        conn.CreateTable<CurrentVisitLogs>();
                    }
                }
            }
        }

        private void lstvVisitLog_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {

        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // OnAppearing adds the handler again when the page comes back.
            Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;
        }

        private void CheckConnection()
        {
            if (MainPage.objNetConnection.CheckNetConnection())
            {
                // Online, the offline label fades out over 250 ms and the advert check runs;
                // offline, the label fades back in.
                lblConnection.FadeTo(0, 250).ContinueWith(result =>
                {
                });
                ShowAdsCheck();
            }
            else
            {
                lblConnection.FadeTo(1, 250).ContinueWith(result =>
                {
                });
            }
        }

        private async void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            CheckConnection();

            // A connectivity change refetches only when the list is empty, for example after a
            // delete made while offline cleared it.
            if (visitLogs.Count() < 1 && MainPage.objNetConnection.CheckNetConnection())
            {
                await GetVisitLogs();
            }            
        }

        private async void TapGestureRecognizer_Tapped(object sender, System.EventArgs e)
        {
            // The tapped element itself is handed to the viewer page.
            Image clickedImage = (Image)sender;
            // The flag is cleared while the viewer is pushed, so the holder keeps its location.
            LocationDetailsTabHolderPage.blnRunOnDisappearingCode = false;
            await Navigation.PushAsync(new ImageViewerPage(clickedImage));
            LocationDetailsTabHolderPage.blnRunOnDisappearingCode = true;
        }

        private async void BtnDeleteLog_Clicked(object sender, System.EventArgs e)
        {
            var image = sender as Image;
            // The delete control is an Image whose BindingContext is the row's VisitLog.
            var clickedVisitLog = image?.BindingContext as VisitLog;
            string stringToDisplay = "";
            // The prompt quotes at most 40 characters: a 50-character text shows its first 40
            // followed by "...", while blank text shows nothing.
            if (string.IsNullOrWhiteSpace(clickedVisitLog.VisitLogText))
            {
                stringToDisplay = "";
            }
            else if (clickedVisitLog.VisitLogText.Length > 40)
            {
                stringToDisplay = clickedVisitLog.VisitLogText.Substring(0, 40) + "...";
            }
            else
            {
                stringToDisplay = clickedVisitLog.VisitLogText;
            }
            if (await DisplayAlert("Delete Visit Log?", "Are you sure you want to delete this Visit Log and any attached photos?" + Environment.NewLine + stringToDisplay, "Yes", "No"))
            {

                string result;
                try
                {
                    // Here the key is the visit log's id, not the location's.
                    result = await client.GetStringAsync(App.pstrServerUrl + "/app/delete-visit-log.php?&key=" + clickedVisitLog.Id.ToString() + "&user=" + LocationDetailsTabHolderPage.objCurrentUser.SessionID);
                }
                catch (Exception ex)
                {
                    // A failed request is reported like a refused delete.
                    result = "0," + ex.Message;
                }
                // The reply must contain a comma, or returnFields[1] throws. For example,
                // "1,Deleted" gives value "1" and message "Deleted", and an exception message is
                // cut at its first comma.
                var returnFields = result.Split(',').ToList();
                var resultValue = returnFields[0];
                var resultMessage = returnFields[1];

                if (resultValue == "0")
                {
                    await DisplayAlert("Error!", resultMessage, "OK");
                }
                else
                {
                    await DisplayAlert("Visit Log Deleted", resultMessage, "OK");

                    // Offline, the list is cleared instead, and a later connectivity change
                    // reloads it because the list is then empty.
                    if (MainPage.objNetConnection.CheckNetConnection())
                    {
                        await GetVisitLogs();
                    }
                    else
                    {
                        visitLogs.Clear();
                    }
                }
            }
        }

        private async void BtnReplyToLog_Clicked(object sender, System.EventArgs e)
        {            
            using (var conn = new SQLite.SQLiteConnection(App.pstrDBFilePath))
            {
                // CreateTable ensures the table exists so the query works on a fresh database.
                // Replying needs the local account row with Id 1 marked as logged in.
                conn.CreateTable<UserAccount>();

                var userAccounts = conn.Query<UserAccount>("select * from UserAccount where Id=1 AND LoggedIn=1");

                if (userAccounts.Count() > 0)
                {
                    var image = sender as Image;
                    var clickedVisitLog = image?.BindingContext as VisitLog;

                    LocationDetailsTabHolderPage.blnRunOnDisappearingCode = false;
                    // The reply page gets the current location and the log being answered.
                    await Navigation.PushAsync(new AddVisitLogPage(LocationDetailsTabHolderPage.objBondLocation, clickedVisitLog));
                    LocationDetailsTabHolderPage.blnRunOnDisappearingCode = true;
                }
                else
                {
                    await DisplayAlert("Login To Reply", "Please login or register for an account to post replies. ", "OK");
                }
            }
        }

        private async void BannerAd_Tapped(object sender, System.EventArgs e)
        {
            // Tapping does nothing when offline or when the advert has no link.
            if (MainPage.objNetConnection.CheckNetConnection() && MainPage.objAdvert.Link != "")
            {
                // The case-sensitive ordinal prefix "http" sends the link to the system launcher;
                // any other non-empty link opens the purchase page instead.
                if (MainPage.objAdvert.Link.StartsWith("http", StringComparison.Ordinal))
                {
                    Launcher.OpenAsync(MainPage.objAdvert.Link);
                }
                else
                {
                    LocationDetailsTabHolderPage.blnRunOnDisappearingCode = false;
                    await Navigation.PushAsync(new PurchaseFullVersionPage());
                    LocationDetailsTabHolderPage.blnRunOnDisappearingCode = true;
                }
            }
        }

        private async void ShowAdsCheck()
        {
            // The purchase result is stored in the shared MainPage.blnFullVersion, and owning the
            // full version hides the banner.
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

        private async void ShowAds(bool show)
        {
            if (show == true)
            {
                // The price is fetched before the connection check; the banner content loads and
                // shows only when online.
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

            // Each of the header, header image and main text is shown only when non-empty;
            // otherwise it is cleared and hidden, so nothing from an earlier advert stays visible.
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

            // BackgroundColour must be a hex colour string that Color.FromHex can parse.
            BannerAd.BackgroundColor = Color.FromHex(MainPage.objAdvert.BackgroundColour);
        }
    }
}
