/*
 * Tests here walk an AppSession through a location's Comments tab and check results on the shared
 * AppSession.Server: logging a visit with date checks and photo uploads, clearing the form,
 * replying, deleting one's own log and viewing a photo full screen. Most tests reach the tab
 * through OpenComments. They drive controls through Host and wait on the rendered screen text
 * before asserting. Photos are real temporary files whose paths are handed to HeadlessDevice
 * before the pick or camera tap that takes them. Server-side effects are checked on
 * Server.VisitLogs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace TordeNia.Tests
{
    public class VisitLogTests
    {
        // A logged-in session on a location's Comments tab.
        private static AppSession OpenComments(string strTitle, bool blnLogIn = true)
        {
            AppSession objSession = new AppSession();
            // With blnLogIn false the session stays logged out, which the reply test uses to reach
            // the login prompt.
            if (blnLogIn)
            {
                objSession.LogIn();
            }
            objSession.Host.SelectTab("Latest");
            // Each wait lets the following action find its target on the screen it expects, first
            // the Latest row and then the opened location's Details tab.
            objSession.WaitForScreen("Row: " + strTitle);
            objSession.Host.SelectRow(strTitle);
            objSession.WaitForScreen("Tabs: [Details]");
            objSession.Host.SelectTab("Comments");
            return objSession;
        }

        private static Image ImageOf(AppSession objSession, string strFile)
        {
            // Images with another source kind give null from the as-cast and never match strFile.
            return objSession.Host.Find<Image>(objImage => (objImage.Source as FileImageSource)?.File == strFile);
        }

        private static string PhotoFile(string strName)
        {
            // The GUID prefix gives repeated calls with the same name distinct paths, so a file
            // check in one test concerns only that test's file.
            string strPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "-" + strName);
            // A few fixed bytes are enough for the file to exist and be picked; their content is
            // never asserted.
            File.WriteAllBytes(strPath, new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3 });
            return strPath;
        }

        [Fact]
        public void LogAVisitChecksTheDateTakesPhotosUploadsThemAndRefreshesTheComments()
        {
            AppSession objSession = OpenComments("Stoke Park");
            objSession.WaitForScreen("Label: Had tea on the terrace.");
            objSession.Host.Toolbar("Log Visit");

            // Only the day is chosen first, so Submit must report both month and year missing. The
            // later label "Visited 12 May 2019" ties Day index 11 to day 12 and Month index 4 to
            // May.
            objSession.Host.Select(objSession.Host.Find<Picker>(objPicker => objPicker.Title == "Day"), 11);
            objSession.Host.Click(objSession.Host.Button("Submit"));
            objSession.WaitForScreen("Label: Month is missing | Year is missing");
            objSession.Host.Select(objSession.Host.Find<Picker>(objPicker => objPicker.Title == "Month"), 4);
            // 1899 must be rejected as an invalid year, while 2019 typed afterwards passes.
            objSession.Host.Type(objSession.Host.Entry("Year"), "1899");
            objSession.Host.Click(objSession.Host.Button("Submit"));
            objSession.WaitForScreen("Label: Invalid year");
            objSession.Host.Type(objSession.Host.Entry("Year"), "2019");

            string strFirst = PhotoFile("gate.jpg");
            string strSecond = PhotoFile("terrace.jpg");
            string strCaptured = PhotoFile("selfie.jpg");
            // All three paths are handed over before any tap: two gallery taps and one camera tap
            // add them. The selfie is then removed by clicking its ImageButton, leaving two.
            objSession.Host.Run(() =>
            {
                HeadlessDevice.HandPhoto(strFirst);
                HeadlessDevice.HandPhoto(strSecond);
                HeadlessDevice.HandPhoto(strCaptured);
            });
            objSession.Host.Tap(ImageOf(objSession, "choose_image.png"));
            objSession.Host.Tap(ImageOf(objSession, "choose_image.png"));
            objSession.Host.Tap(ImageOf(objSession, "photo_camera.png"));
            objSession.WaitForScreen("Label: Tap a photo to remove it");
            objSession.Host.Click(objSession.Host.Find<ImageButton>(objPhoto => (objPhoto.Source as FileImageSource)?.File == strCaptured));
            // Removal is waited for by polling the ImageButton count, and the screen dump serves
            // as the failure message.
            Assert.True(objSession.Host.WaitFor(() => objSession.Host.Elements().OfType<ImageButton>().Count() == 2), objSession.Host.Screen());

            objSession.Host.Type(objSession.Host.Find<Editor>(), "Played the eighteenth hole.");
            ProgressBar objProgress = objSession.Host.CurrentPage.FindByName<ProgressBar>("pbPhotoUpload");
            List<double> lstProgress = new List<double>();
            // Subscribing before Submit records every Progress value seen while the photos upload.
            objSession.Host.Run(() => objProgress.PropertyChanged += (s, e) => lstProgress.Add(objProgress.Progress));
            // The add image is captured now because it is checked for being disabled once the
            // upload starts.
            Image objAdd = ImageOf(objSession, "choose_image.png");
            objSession.Host.Click(objSession.Host.Button("Submit"));
            // No photo can be added while the photos upload.
            Assert.True(objSession.Host.WaitFor(() => objProgress.IsVisible && !objAdd.IsEnabled), objSession.Host.Screen());

            objSession.WaitForScreen("Tabs: Details | Map | [Comments]");
            Assert.Equal("Saved", objSession.Host.Alerts.Last().Title);
            // With two photos, 0.5 (one of two) must appear among the values rounded to two
            // places, and the last value must be 1.0.
            Assert.Contains(0.5, lstProgress.Select(dblValue => Math.Round(dblValue, 2)));
            Assert.Equal(1.0, lstProgress.Last(), 2);
            string strScreen = objSession.WaitForScreen("Label: Played the eighteenth hole.");
            Assert.Contains("Label: Visited 12 May 2019", strScreen);
            Assert.Contains("Label: 1/2", strScreen);
            // The server must hold exactly two photos for this log, the selfie having been removed
            // before submitting.
            Assert.Equal(2, AppSession.Server.VisitLogs.Single(objLog => objLog.Text == "Played the eighteenth hole.").Photos.Count);
        }

        [Fact]
        public void ClearAllEmptiesTheFormAndDeletesThePickedFiles()
        {
            AppSession objSession = OpenComments("Glen Etive");
            objSession.Host.Toolbar("Log Visit");
            string strPhoto = PhotoFile("glen.jpg");
            objSession.Host.Run(() => HeadlessDevice.HandPhoto(strPhoto));
            objSession.Host.Tap(ImageOf(objSession, "choose_image.png"));
            objSession.Host.Type(objSession.Host.Find<Editor>(), "Misty.");

            objSession.Host.Click(objSession.Host.Button("Clear All"));

            Assert.DoesNotContain(objSession.Host.Elements(), objElement => objElement is ImageButton);
            Assert.Equal("", objSession.Host.Find<Editor>().Text);
            // Clear All must also delete the picked file from disk, not just drop it from the
            // form.
            Assert.False(File.Exists(strPhoto));
        }

        [Fact]
        public void ReplyNeedsALoginThenStartsWithTheNameAndIsSavedAgainstTheLog()
        {
            AppSession objSession = OpenComments("Furka Pass", blnLogIn: false);
            objSession.WaitForScreen("Label: Felix");
            // Tapping reply while logged out must raise the Login To Reply alert. GoBack leaves
            // that state before logging in.
            objSession.Host.Tap(ImageOf(objSession, "reply.png"));
            objSession.WaitForScreen("Last alert: Login To Reply");
            objSession.Host.GoBack();

            objSession.LogIn();
            objSession.Host.SelectTab("Latest");
            objSession.Host.SelectRow("Furka Pass");
            objSession.WaitForScreen("Tabs: [Details]");
            objSession.Host.SelectTab("Comments");
            objSession.WaitForScreen("Label: Felix");
            // The reply icon is matched through its bound VisitLog's DisplayName, so Felix's log
            // is chosen rather than whichever reply icon comes first.
            Image objReply = objSession.Host.Find<Image>(objImage => (objImage.Source as FileImageSource)?.File == "reply.png" && ((TordeNia.Models.VisitLog)objImage.BindingContext).DisplayName == "Felix");
            objSession.Host.Tap(objReply);

            Editor objText = objSession.Host.Find<Editor>();
            // The editor is pre-filled with "@", the name and a trailing space, and the typed text
            // keeps that prefix.
            Assert.Equal("@Felix ", objText.Text);
            objSession.Host.Type(objText, "@Felix Which car did you rent?");
            objSession.Host.Click(objSession.Host.Button("Submit"));
            objSession.WaitForScreen("Label: @Felix Which car did you rent?");
            // ReplyTo must be 1, the log whose reply icon was tapped.
            Assert.Contains(AppSession.Server.VisitLogs, objLog => objLog.ReplyTo == 1 && objLog.Text == "@Felix Which car did you rent?");
        }

        [Fact]
        public void DeletingOnesOwnLogAsksDeletesItOnTheServerAndRefreshesTheList()
        {
            AppSession objSession = new AppSession();
            string strEmail = objSession.LogIn();
            // The fixture log is added under a lock on the shared Server. It carries the logged-in
            // email so that it counts as one's own log, and its LocationId 3 is the Glen Etive
            // page opened below.
            lock (AppSession.Server)
            {
                AppSession.Server.VisitLogs.Add(new Backend.VisitLog { Id = 900, LocationId = 3, Email = strEmail, Text = "Rained all day.", Updated = DateTime.Now, Photos = new List<Backend.Photo>() });
            }
            objSession.Host.SelectTab("Latest");
            objSession.Host.SelectRow("Glen Etive");
            objSession.WaitForScreen("Tabs: [Details]");
            objSession.Host.SelectTab("Comments");
            objSession.WaitForScreen("Label: Rained all day.");

            // Answered No, the log stays.
            objSession.Host.AcceptAlerts = false;
            objSession.Host.Tap(ImageOf(objSession, "delete.png"));
            objSession.WaitForScreen("Last alert: Delete Visit Log?");
            // AcceptAlerts is restored so that the second tap answers Yes.
            objSession.Host.AcceptAlerts = true;
            Assert.Contains(AppSession.Server.VisitLogs, objLog => objLog.Id == 900);

            objSession.Host.Tap(ImageOf(objSession, "delete.png"));
            objSession.WaitForScreen("Last alert: Visit Log Deleted");
            // The alert before the last must be the confirmation, so the delete went through the
            // prompt.
            Assert.Equal("Delete Visit Log?", objSession.Host.Alerts[objSession.Host.Alerts.Count - 2].Title);
            Assert.DoesNotContain(AppSession.Server.VisitLogs, objLog => objLog.Id == 900);
            // With the log gone, Glen Etive's list shows its empty-state text.
            objSession.WaitForScreen("Be the first!");
        }

        [Fact]
        public void TappingALogPhotoShowsItFullScreenWherePinchZoomsPanStaysInBoundsAndTheLocationIsKept()
        {
            AppSession objSession = OpenComments("Furka Pass");
            objSession.WaitForScreen("Label: 1/2");
            // The log photo is found as an Image with a UriImageSource, unlike the file-based
            // icons.
            objSession.Host.Tap(objSession.Host.Find<Image>(objImage => objImage.Source is UriImageSource));

            objSession.WaitForScreen("Image: " + App.pstrServerUrl + "/photos/visit/furka-1.jpg");
            PinchPanContainer objContainer = objSession.Host.Find<PinchPanContainer>();
            View objPhoto = objContainer.Content;
            // A pinch of 2 at the centre (0.5, 0.5) doubles Scale and gives a TranslationX of
            // -Width/2, so the centre point stays in place as the photo grows.
            objSession.Host.Pinch(objContainer, 2, new Point(0.5, 0.5));
            Assert.Equal(2, objPhoto.Scale);
            Assert.Equal(-objContainer.Width / 2, objPhoto.TranslationX, 3);

            // An oversized pan is clamped: X stops at 0 and Y at -Height, which are the limits for
            // a photo at scale 2.
            objSession.Host.Pan(objContainer, 10000, -10000);
            Assert.Equal((0, -objContainer.Height), (objPhoto.TranslationX, objPhoto.TranslationY));

            // Back on the Comments tab, a log is still saved against the location.
            objSession.Host.GoBack();
            // Logging a visit after the photo view must still save against LocationId 1, showing
            // the location was kept through that navigation.
            objSession.Host.Toolbar("Log Visit");
            objSession.Host.Type(objSession.Host.Find<Editor>(), "Saw the photo first.");
            objSession.Host.Click(objSession.Host.Button("Submit"));
            objSession.WaitForScreen("Label: Saw the photo first.");
            Assert.Contains(AppSession.Server.VisitLogs, objLog => objLog.LocationId == 1 && objLog.Text == "Saw the photo first.");
        }
    }
}
