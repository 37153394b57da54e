/*
 * Collects a visit log for one location (free text, an optional day, month and year, and photos),
 * checks it, and sends it to the server, either as a new log or as a reply to an existing one.
 * Submitting runs in a fixed order: the form is checked, the logged-in user is read from the local
 * SQLite database, the log goes out as a GET query, and each held photo is then uploaded against
 * the key the server returns. The server's replies are split on commas, with "1" in the first
 * field meaning success and the second field holding either that key or an error message. The
 * photo list drives a two-by-three thumbnail grid, and a shared flag blocks removing photos while
 * uploads run. Connectivity events switch the submit button on and off.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using TordeNia.Models;
using System.Net;
using Xamarin.Essentials;
using System.Collections.ObjectModel;
using System.Net.Http;
using SQLite;

namespace TordeNia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddVisitLogPage : ContentPage
    {
        /// <summary>
        /// Read-only view of the photos held for upload, in the order they were added; the
        /// thumbnail grid, the removal taps and the upload loop all read this one collection.
        /// </summary>
        public ObservableCollection<FileResult> VisitLogImagesToAdd { get => visitLogImagesToAdd; }
        readonly ObservableCollection<FileResult> visitLogImagesToAdd = new ObservableCollection<FileResult>();
        VisitLogToAdd objVisitLog;
        /// <summary>
        /// Stays a fresh VisitLog unless the constructor receives one with an Id above zero; its Id
        /// is always sent as the replyTo value.
        /// </summary>
        VisitLog objVisitLogToReplyTo = new VisitLog();
        /// <summary>
        /// Read by each thumbnail's tap handler, and set to false while photos upload.
        /// </summary>
        bool blnAllowRemoveImage = true;
        /// <summary>
        /// Filled in SaveVisitLog from the local row with Id 1 and LoggedIn 1; if no such row
        /// exists, it keeps whatever values it already held, and its SessionID still goes into both
        /// server URLs.
        /// </summary>
        UserAccount objUser = new UserAccount();
        BondLocation objBondLocation = new BondLocation();
        /// <summary>
        /// One client is kept for the page's lifetime and reused for every submit.
        /// </summary>
        HttpClient client = new HttpClient();
        /// <summary>
        /// Only the keys are read, to fill the month picker; the month number sent to the server is
        /// worked out from the picker index plus one, so these values are not used.
        /// </summary>
        Dictionary<string, string> dctMonths = new Dictionary<string, string>
            {
                {"January","1" },
                {"February","2" },
                {"March","3" },
                {"April","4" },
                {"May","5" },
                {"June","6" },
                {"July","7" },
                {"August","8" },
                {"September","9" },
                {"October","10" },
                {"November","11" },
                {"December","12" }
            };
        /// <summary>
        /// Wires up the connection listener, which OnDisappearing removes, and uses a
        /// visitLogToReplyTo with an Id above zero to turn the entry into a reply.
        /// </summary>
        public AddVisitLogPage(BondLocation bondLocation, VisitLog visitLogToReplyTo)
        {
            InitializeComponent();
            Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;
            objBondLocation = bondLocation;
            objVisitLog = new VisitLogToAdd();
            objVisitLog.VisitLogImagesToAdd = new List<VisitLogImageToAdd>();
            
            if (visitLogToReplyTo.Id > 0)
            {
                objVisitLogToReplyTo = visitLogToReplyTo;
                // The reply text starts with the other author's name, for example "@Sam ", and the
                // user types after it.
                txtVisitLogText.Text = "@" + objVisitLogToReplyTo.DisplayName + " ";
            }

            // Two rows by three columns gives the six cells that DisplayImagesToAdd fills.
            gridLayout.RowDefinitions.Add(new RowDefinition { });
            gridLayout.RowDefinitions.Add(new RowDefinition { });
            gridLayout.ColumnDefinitions.Add(new ColumnDefinition { });
            gridLayout.ColumnDefinitions.Add(new ColumnDefinition { });
            gridLayout.ColumnDefinitions.Add(new ColumnDefinition { });

            // Sets the starting banner and submit state, because no connectivity event fires on
            // the page's own.
            CheckConnection();
            InitPicker();
        }

        private void InitPicker()
        {
            // Month names are added in the order the dictionary enumerates its keys, and
            // SaveVisitLog turns the chosen index back into a number.
            foreach (string strMonth in dctMonths.Keys)
            {
                pkrVisitMonth.Items.Add(strMonth);
            }
            pkrVisitMonth.SelectedIndexChanged += (s, e) =>
            {
            };
        }

        /// <summary>
        /// When online, the offline label fades out and submit is enabled; when offline, the label
        /// fades in and submit is disabled. The empty continuations mean the fades are started but
        /// not awaited.
        /// </summary>
        private void CheckConnection()
        {
            if (MainPage.objNetConnection.CheckNetConnection())
            {
                lblConnection.FadeTo(0, 250).ContinueWith(result => { });
                btnSubmitVisitLog.IsEnabled = true;
            }
            else
            {
                lblConnection.FadeTo(1, 250).ContinueWith(result => { });
                btnSubmitVisitLog.IsEnabled = false;
            }
        }

        /// <summary>
        /// Collects every error before showing any, so one tap reports all of them. With a year
        /// given, a day without a month and a year outside 1900 to the current year are both
        /// refused. Without a year, picking a day or a month is refused. For example, a day of 5
        /// alone gives both "Month is missing" and "Year is missing".
        /// </summary>
        async void BtnSubmitVisitLog_Clicked(object sender, EventArgs e)
        {
            string strErrorMessages = "";
            // Refused only when all four inputs are empty; text alone, or a valid date alone, is
            // enough.
            if (string.IsNullOrWhiteSpace(txtVisitYear.Text) == true && string.IsNullOrWhiteSpace(txtVisitLogText.Text) == true && pkrVisitDay.SelectedIndex < 0 && pkrVisitMonth.SelectedIndex < 0)
            {
                strErrorMessages += "Please enter visit log text or the date you visited the location\r\n";
            }
            if (string.IsNullOrWhiteSpace(txtVisitYear.Text) == false)
            {
                if (pkrVisitDay.SelectedIndex > -1 && pkrVisitMonth.SelectedIndex < 0)
                {
                    strErrorMessages += "Month is missing\r\n";
                }

                // A year that is not a number, such as "19a0", fails TryParse, and so do "1899"
                // and next year.
                if (!int.TryParse(txtVisitYear.Text, out int intVisitYear) || intVisitYear > DateTime.Now.Year || intVisitYear < 1900)
                {
                    strErrorMessages += "Invalid year\r\n";
                }
            }
            else
            {
                if (pkrVisitDay.SelectedIndex > -1 || pkrVisitMonth.SelectedIndex > -1)
                {
                    if (pkrVisitMonth.SelectedIndex < 0)
                    {
                        strErrorMessages += "Month is missing\r\n";
                    }
                    strErrorMessages += "Year is missing\r\n";
                }
            }
            if (strErrorMessages != "")
            {
                lblErrorMessages.Text = strErrorMessages;
                lblErrorMessages.IsVisible = true;
            }
            else
            {
                // The connection is checked again at the moment of the tap, and the log is sent
                // only if it passes.
                if (MainPage.objNetConnection.CheckNetConnection())
                {
                    await SaveVisitLog();
                }
            }
        }

        private async Task SaveVisitLog()
        {

            // The database is opened for this read only and closed before any network work starts.
            using (var db = new SQLite.SQLiteConnection(App.pstrDBFilePath))
            {
                // Creating the table first means the query below finds an empty table, not a
                // missing one, on a fresh install.
                db.CreateTable<UserAccount>();
                List<UserAccount> lstUsers = db.Query<UserAccount>("select * from UserAccount where Id=1 AND LoggedIn=1");
                if (lstUsers.Count() == 1)
                {
                    objUser.Id = 1;
                    objUser.Email = lstUsers[0].Email;
                    objUser.DisplayName = lstUsers[0].DisplayName;
                    objUser.LoggedIn = 1;
                    objUser.SessionID = lstUsers[0].SessionID;
                }
            }

            string strVisitDay = "";
            if (pkrVisitDay.SelectedIndex > -1)
            {
                // The day picker index is zero-based, so index 0 is sent as "1" and index 30 as
                // "31"; with no choice, an empty value is sent.
                strVisitDay = ((pkrVisitDay.SelectedIndex) + 1).ToString();
            }

            string strVisitMonth = "";
            if (pkrVisitMonth.SelectedIndex > -1)
            {

                // March is at index 2 and is sent as "3".
                strVisitMonth = ((pkrVisitMonth.SelectedIndex) + 1).ToString();
            }
            // The inputs are locked so the form cannot change while it is being sent; the same
            // controls are unlocked at the end of this method on every path.
            btnSubmitVisitLog.IsEnabled = false;
            btnClearForm.IsEnabled = false;
            pkrVisitDay.IsEnabled = false;
            pkrVisitMonth.IsEnabled = false;
            txtVisitYear.IsEnabled = false;
            txtVisitLogText.IsEnabled = false;

            // Only the log text is escaped; the year goes out as typed, and a missing day or month
            // goes out as an empty parameter.
            string strUploadURL = App.pstrServerUrl + "/app/add-visit-log.php?user="
                   + objUser.SessionID
                   + "&location=" + objBondLocation.Id
                   + "&visitLogText=" + Uri.EscapeDataString(txtVisitLogText.Text ?? "")
                   + "&visitDay=" + strVisitDay
                   + "&visitMonth=" + strVisitMonth
                   + "&visitYear=" + txtVisitYear.Text
                   + "&replyTo=" + objVisitLogToReplyTo.Id;
            string visitLogSaveResult;
            try
            {
                visitLogSaveResult = await client.GetStringAsync(strUploadURL);
            }
            catch (Exception ex)
            {
                // A failed request is taken as a refusal with the error's message.
                visitLogSaveResult = "0," + ex.Message;
            }

            // A success reply looks like "1,<key>", and a refusal looks like "0,<message>".
            List<string> aryData = visitLogSaveResult.Split(new[] { "," }, StringSplitOptions.None).ToList();
            string imageUploadErrors = "";
            // When the log is refused, no photo is uploaded and the page stays open showing the
            // message.
            if (aryData[0] != "1")
            {
                lblErrorMessages.Text = aryData[1];
                lblErrorMessages.IsVisible = true;
            }
            else
            {
                if (VisitLogImagesToAdd.Count() > 0)
                {
                    // Removal and adding are locked while uploads run, so a tap cannot change the
                    // collection the foreach below is walking.
                    blnAllowRemoveImage = false;
                    lblRemoveImage.IsVisible = false;
                    btnAddPhoto.IsEnabled = false;
                    btnCapturePhoto.IsEnabled = false;
                    WebClient Client = new WebClient();
                    int intFileCounter = 1;
                    Double dblFileProgress = 0.0;
                    lblFileUpload.IsVisible = true;
                    pbPhotoUpload.IsVisible = true;
                    // This key ties each uploaded photo to the log the server just created.
                    string strVisitPk = aryData[1];

                    
                    // Photos are uploaded one at a time, each awaited, in the order they were
                    // added.
                    foreach (FileResult file in VisitLogImagesToAdd)
                    {
                        // The header is set, not added, so each upload on the same WebClient sends
                        // it once.
                        Client.Headers["Content-Type"] = "binary/octet-stream";
                        byte[] result;
                        try
                        {
                            result = await Client.UploadFileTaskAsync(App.pstrServerUrl + "/app/upload.php?user="
                     + objUser.SessionID + "&visit=" + strVisitPk, "POST", file.FullPath);
                        }
                        catch (Exception ex)
                        {
                            // A failed upload is reported like a refused one.
                            result = System.Text.Encoding.UTF8.GetBytes("0," + ex.Message);
                        }

                        aryData = System.Text.Encoding.UTF8.GetString(result, 0, result.Length).Split(new[] { ","
                    }, StringSplitOptions.None).ToList();
                        // A refused photo does not stop the loop; its message is appended to the
                        // others and the next photo is still sent.
                        if (aryData[0] != "1")
                        {
                            imageUploadErrors += aryData[1];
                        }
                        // Progress is counter divided by total, so with three photos the bar moves
                        // to 1/3, 2/3 and then 1.0.
                        dblFileProgress = (1.0f / VisitLogImagesToAdd.Count()) * intFileCounter;
                        // The 500 ms animation is awaited, so every upload waits for the previous
                        // bar step to finish.
                        await pbPhotoUpload.ProgressTo(dblFileProgress, 500, Easing.Linear);
                        intFileCounter++;
                    }

                    Client.Dispose();
                    pbPhotoUpload.IsVisible = false;
                    lblFileUpload.IsVisible = false;
                    // Shows the add buttons and the removal hint again for the photos held.
                    DisplayImagesToAdd();
                }
                // If any photo failed, the page stays open with the messages, even though the log
                // itself was already saved.
                if (imageUploadErrors != "")
                {
                    lblErrorMessages.Text = imageUploadErrors;
                    lblErrorMessages.IsVisible = true;
                }
                else
                {
                    await DisplayAlert("Saved", "Your visit log has been saved", "OK");
                    // Subscribers to "RefreshVisitLogs" receive this location so they can reload
                    // its logs before the page is popped.
                    MessagingCenter.Send<Page, BondLocation>(this, "RefreshVisitLogs", objBondLocation);
                    await Navigation.PopAsync();
                }
            }
            // Controls are re-enabled whether the service accepted or rejected the log.
            blnAllowRemoveImage = true;

            btnSubmitVisitLog.IsEnabled = true;
            btnClearForm.IsEnabled = true;
            pkrVisitDay.IsEnabled = true;
            pkrVisitMonth.IsEnabled = true;
            txtVisitYear.IsEnabled = true;
            txtVisitLogText.IsEnabled = true;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // The page is only left by going back, so it stops listening once it is closed.
            Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;
        }

        /// <summary>
        /// Every connectivity change reruns the same check that the constructor ran.
        /// </summary>
        private void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            CheckConnection();
        }

        /// <summary>
        /// Any edit hides the previous errors, so stale messages do not stay on screen.
        /// </summary>
        private void HandleField_Changed(object sender, EventArgs e)
        {
            lblErrorMessages.IsVisible = false;
            lblErrorMessages.Text = "";
        }

        /// <summary>
        /// Resets every input, deletes each held photo's file at its path, then empties the list
        /// and redraws the grid, which shows the add buttons again.
        /// </summary>
        void btnClearForm_Clicked(object sender, EventArgs e)
        {
            lblErrorMessages.IsVisible = false;
            lblErrorMessages.Text = "";
            txtVisitLogText.Text = "";
            pkrVisitDay.SelectedIndex = -1;
            pkrVisitMonth.SelectedIndex = -1;
            txtVisitYear.Text = "";
            foreach (FileResult file in VisitLogImagesToAdd)
            {
                File.Delete(file.FullPath);
            }
            VisitLogImagesToAdd.Clear();
            DisplayImagesToAdd();
        }

        /// <summary>
        /// A null result adds nothing; a picked photo is appended to the list and the grid is
        /// redrawn. Each failure type gets its own alert.
        /// </summary>
        async void btnAddPhoto_Clicked(Object sender, EventArgs e)
        {
            try
            {
                var options = new MediaPickerOptions
                {
                    Title = "Please pick a photo"
                };
                var result = await MediaPicker.PickPhotoAsync(options);

                if (result != null)
                {
                    VisitLogImagesToAdd.Add(result);
                    DisplayImagesToAdd();
                }
            }
            catch (FeatureNotSupportedException fnsEx)
            {
                await DisplayAlert("File Picker Error", fnsEx.Message, "OK");
            }
            catch (PermissionException)
            {
                await DisplayAlert("Access To Files Not Granted", "Permission to access files on your device is required to allow this app to select photos.", "OK");
            }
            catch (Exception ex)
            {
                await DisplayAlert("File Picker Error", ex.Message, "OK");
            }
        }

        /// <summary>
        /// Rebuilds the grid from the list row by row, up to six cells. For example, four photos
        /// fill row 0 columns 0 to 2 and row 1 column 0.
        /// </summary>
        private void DisplayImagesToAdd()
        {
            gridLayout.Children.Clear();
            int intCounter = 0;
            for (int intRows = 0; intRows < 2; intRows++)
            {
                for (int intCols = 0; intCols < 3; intCols++)
                {
                    if (intCounter < VisitLogImagesToAdd.Count)
                    {
                        FileResult imgFile = VisitLogImagesToAdd[intCounter];
                        intCounter++;
                        ImageButton imgPhoto = new ImageButton();
                        imgPhoto.Source = imgFile.FullPath;
                        imgPhoto.HeightRequest = 100;
                        imgPhoto.Aspect = Aspect.AspectFill;
                        // The handler keeps its own imgFile, so confirming removes that exact
                        // photo from the list and redraws; the file itself stays on disk.
                        imgPhoto.Clicked += async (s, e) =>
                        {
                            if (blnAllowRemoveImage)
                            {
                                var result = await DisplayAlert("Remove Image?", "Choosing 'Yes' will detach this image from your visit log. ", "Yes", "No");
                                if (result)
                                {
                                    VisitLogImagesToAdd.Remove(imgFile);
                                    DisplayImagesToAdd();
                                }

                            }
                        };
                        gridLayout.Children.Add(imgPhoto, intCols, intRows);
                        // The add buttons stay available below six photos and are hidden once the
                        // sixth fills the last cell.
                        if (VisitLogImagesToAdd.Count() < 6)
                        {
                            btnCapturePhoto.IsVisible = true;
                            btnAddPhoto.IsVisible = true;
                            btnAddPhoto.IsEnabled = true;
                            btnCapturePhoto.IsEnabled = true;
                        }
                        else
                        {
                            btnCapturePhoto.IsVisible = false;
                            btnAddPhoto.IsVisible = false;
                            btnAddPhoto.IsEnabled = false;
                            btnCapturePhoto.IsEnabled = false;
                        }
                    }
                }
                // This runs after each row and sets the removal hint to show whenever any photo is
                // held.
                if (VisitLogImagesToAdd.Count() > 0)
                {
                    lblRemoveImage.IsVisible = true;
                }
                else
                {
                    lblRemoveImage.IsVisible = false;
                }
            }
            // With no photos the cell branch never runs, so the add buttons are restored here.
            if (VisitLogImagesToAdd.Count() == 0)
            {
                btnCapturePhoto.IsVisible = true;
                btnAddPhoto.IsVisible = true;
                btnAddPhoto.IsEnabled = true;
                btnCapturePhoto.IsEnabled = true;
            }
        }

        /// <summary>
        /// Returns the stream's whole contents from its start, leaving its position where it was
        /// found. A MemoryStream is copied directly from its buffer.
        /// </summary>
        public static byte[] ToArray(Stream s)
        {
            if (s == null)
                throw new ArgumentNullException(nameof(s));
            if (!s.CanRead)
                throw new ArgumentException("Stream cannot be read");
            if (s is MemoryStream ms)
                return ms.ToArray();

            // For a seekable stream, the current position is remembered so it can be put back
            // after reading from the start.
            var originalPosition = s.CanSeek ? s.Position : 0L;

            if (originalPosition != 0L)
            {
                s.Seek(0L, SeekOrigin.Begin);
            }

            // The buffer is sized from Length; if the stream ends early, the unread tail of the
            // buffer stays zero.
            var readBuffer = new byte[s.Length];
            // Read may return fewer bytes than asked for, so it is called until the buffer is full
            // or the stream ends.
            int intRead = 0;
            while (intRead < readBuffer.Length)
            {
                int intCount = s.Read(readBuffer, intRead, readBuffer.Length - intRead);
                if (intCount == 0)
                {
                    break;
                }
                intRead += intCount;
            }

            if (s.CanSeek)
            {
                // Puts back the position the caller left the stream at.
                s.Seek(originalPosition, SeekOrigin.Begin);
            }
            return readBuffer;
        }

        void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Follows the same path as picking a photo: a captured photo is added and the grid
        /// redrawn, a null result changes nothing, and failures are shown in alerts.
        /// </summary>
        async void btnCapturePhoto_Clicked(System.Object sender, System.EventArgs e)
        {
            try
            {

                var result = await MediaPicker.CapturePhotoAsync();
                
                if (result != null)
                {
                    VisitLogImagesToAdd.Add(result);
                    DisplayImagesToAdd();
                }
            }
            catch (FeatureNotSupportedException fnsEx)
            {
                await DisplayAlert("Camera Error", fnsEx.Message, "OK");
            }
            catch (PermissionException)
            {
                await DisplayAlert("Permissions Required", "Camera and media access permissions are required to allow this app to take photos.", "OK");
            }
            catch (Exception ex)
            {
                await DisplayAlert("Camera Error", ex.Message, "OK");
            }
        }
    }
}
