// The headless host, a stand-in for Xamarin.Forms' Android platform: it shows the app's pages with no
// screen, raises Appearing and Disappearing as a device does, answers alerts, lets a user or a test
// tap, type and select through the pages' own events, and prints the current screen as text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Maps;

namespace HeadlessHost
{
    public sealed class Alert
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string Accept { get; set; }
        public string Cancel { get; set; }

        public override string ToString()
        {
            return Title + ": " + Message + " [" + string.Join(" / ", new[] { Accept, Cancel }.Where(strButton => strButton != null)) + "]";
        }
    }

    public sealed class Host
    {
        private static Host objCurrent;
        private readonly HashSet<NavigationPage> lstNavigationPages = new HashSet<NavigationPage>();
        private Application objApplication;

        private Host()
        {
            objMainThread = new MainThread();
            Device.PlatformServices = new HeadlessPlatformServices(objMainThread);
            Device.Info = new HeadlessDeviceInfo();
            // Always a phone, where Android chooses Tablet when the screen's smallest width is at
            // least 600 units.
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            // Only alerts are answered. An action sheet or a prompt has no subscriber here, so
            // awaiting one never finishes, whereas Android shows a dialog for each.
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (objPage, objArgs) =>
            {
                Alerts.Add(new Alert { Title = objArgs.Title, Message = objArgs.Message, Accept = objArgs.Accept, Cancel = objArgs.Cancel });
                // The user reads the alert and answers it after the current event has finished.
                bool blnAnswer = AcceptAlerts;
                objMainThread.Post(state => objArgs.SetResult(blnAnswer), null);
            });
        }

        private readonly MainThread objMainThread;

        // Each alert shown, oldest first; alerts are accepted unless this is false.
        public List<Alert> Alerts { get; } = new List<Alert>();
        public bool AcceptAlerts { get; set; } = true;

        // The screen's size in device-independent units.
        private static readonly Size ScreenSize = new Size(360, 640);

        // Starts the host once per process, as the platform is started once.
        public static Host Start()
        {
            return objCurrent ?? (objCurrent = new Host());
        }

        public void Run(Action action)
        {
            objMainThread.Run(action);
        }

        public T Run<T>(Func<T> function)
        {
            T objResult = default(T);
            objMainThread.Run(() => objResult = function());
            return objResult;
        }

        // Waits, as a user would, until the condition holds on the main thread; false on timeout.
        public bool WaitFor(Func<bool> condition, int intTimeoutMs = 10000)
        {
            DateTime dtmEnd = DateTime.UtcNow.AddMilliseconds(intTimeoutMs);
            while (true)
            {
                if (Run(condition))
                {
                    return true;
                }
                if (DateTime.UtcNow > dtmEnd)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
        }

        // Starts the app and shows its main page, as the platform's activity does.
        public void Show(Application objApp)
        {
            Run(() =>
            {
                objApplication = objApp;
                objApp.PropertyChanging += (s, e) =>
                {
                    if (e.PropertyName == nameof(Application.MainPage))
                    {
                        objApp.MainPage?.SendDisappearing();
                    }
                };
                objApp.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(Application.MainPage))
                    {
                        ShowPage(objApp.MainPage);
                    }
                };
                objApp.SendStart();
                ShowPage(objApp.MainPage);
            });
        }

        // The page the user sees: inside navigation pages, their top page; inside tabs, the chosen tab.
        public Page CurrentPage => Run(() => Visible(objApplication.MainPage).Last());

        private static List<Page> Visible(Page objPage)
        {
            List<Page> lstPages = new List<Page>();
            while (objPage != null)
            {
                lstPages.Add(objPage);
                objPage = (objPage as IPageContainer<Page>)?.CurrentPage;
            }
            return lstPages;
        }

        private void ShowPage(Page objPage)
        {
            Enable(objPage);
            objPage.SendAppearing();
        }

        // Marks the page and every element in it, now and later, as having a platform, as renderers
        // do, and lays it out on the screen.
        private void Enable(Page objPage)
        {
            if (!objPage.IsPlatformEnabled)
            {
                objPage.DescendantAdded += (s, e) => EnableView(e.Element);
            }
            EnableView(objPage);
            objPage.Layout(new Rectangle(Point.Zero, ScreenSize));
            foreach (Page objChild in ((IElementController)objPage).LogicalChildren.OfType<Page>())
            {
                Enable(objChild);
            }
            // Only pushes and pops inside navigation pages are followed. A modal page is neither
            // shown nor made current here, whereas Android shows it over the app.
            if (objPage is NavigationPage objNavigationPage && lstNavigationPages.Add(objNavigationPage))
            {
                objNavigationPage.Pushed += (s, e) =>
                {
                    IReadOnlyList<Page> lstStack = objNavigationPage.Navigation.NavigationStack;
                    lstStack[lstStack.Count - 2].SendDisappearing();
                    ShowPage(e.Page);
                };
                objNavigationPage.Popped += (s, e) =>
                {
                    e.Page.SendDisappearing();
                    objNavigationPage.CurrentPage.SendAppearing();
                };
            }
        }

        private static void EnableView(Element objElement)
        {
            if (objElement is VisualElement objVisual)
            {
                objVisual.IsPlatformEnabled = true;
            }
            foreach (Element objChild in ((IElementController)objElement).LogicalChildren)
            {
                EnableView(objChild);
            }
        }

        // The user chooses a tab of the tabbed page that is shown.
        public void SelectTab(string strTitle)
        {
            Run(() =>
            {
                TabbedPage objTabs = Visible(objApplication.MainPage).OfType<TabbedPage>().Last();
                Page objTab = objTabs.Children.First(objChild => objChild.Title == strTitle);
                objTabs.CurrentPage.SendDisappearing();
                objTabs.CurrentPage = objTab;
                objTab.SendAppearing();
            });
        }

        public void GoBack()
        {
            // Pops the page directly, so no page's OnBackButtonPressed is asked, as it is when
            // Android's back button is pressed.
            Run(() => Visible(objApplication.MainPage).OfType<NavigationPage>().Last().PopAsync());
        }

        // Every element of the current screen, in order, list rows and carousel items included.
        public List<Element> Elements()
        {
            return Run(() =>
            {
                List<Element> lstElements = new List<Element>();
                Collect(Visible(objApplication.MainPage).Last(), lstElements);
                return lstElements;
            });
        }

        public T Find<T>(Func<T, bool> predicate = null) where T : Element
        {
            T objFound = Elements().OfType<T>().FirstOrDefault(objElement => predicate == null || predicate(objElement));
            return objFound ?? throw new InvalidOperationException("No " + typeof(T).Name + " on the screen:\n" + Screen());
        }

        public Label Label(string strStartsWith)
        {
            return Find<Label>(objLabel => objLabel.Text != null && objLabel.Text.StartsWith(strStartsWith, StringComparison.Ordinal));
        }

        public Entry Entry(string strPlaceholder)
        {
            return Find<Entry>(objEntry => objEntry.Placeholder == strPlaceholder);
        }

        public Button Button(string strText)
        {
            return Find<Button>(objButton => objButton.Text != null && objButton.Text.StartsWith(strText, StringComparison.Ordinal));
        }

        private static void Collect(Element objElement, List<Element> lstElements)
        {
            if (objElement is VisualElement objVisual && !objVisual.IsVisible)
            {
                return;
            }
            lstElements.Add(objElement);
            if (objElement is ListView objList)
            {
                // Every row is built and listed, whereas Android builds only the rows that fit on
                // the screen.
                for (int intRow = 0; intRow < objList.TemplatedItems.Count; intRow++)
                {
                    Collect(objList.TemplatedItems[intRow], lstElements);
                }
                return;
            }
            if (objElement is ViewCell objCell)
            {
                Collect(objCell.View, lstElements);
                return;
            }
            foreach (Element objChild in ((IElementController)objElement).LogicalChildren)
            {
                Collect(objChild, lstElements);
            }
        }

        // The user's gestures and input, each raised through the view's own events.
        public void Tap(View objView)
        {
            Run(() =>
            {
                RequireUsable(objView);
                // Each tap recognizer fires once, whatever its NumberOfTapsRequired, whereas on
                // Android a recognizer that needs two taps waits for two.
                foreach (TapGestureRecognizer objTap in objView.GestureRecognizers.OfType<TapGestureRecognizer>())
                {
                    objTap.SendTapped(objView);
                }
            });
        }

        // A click on a Button or an ImageButton.
        public void Click(VisualElement objButton)
        {
            Run(() =>
            {
                RequireUsable(objButton);
                ((IButtonController)objButton).SendClicked();
            });
        }

        // Toolbar items of the shown pages, outermost first: found by their text or icon file.
        public List<ToolbarItem> ToolbarItems()
        {
            return Run(() => Visible(objApplication.MainPage).SelectMany(objPage => objPage.ToolbarItems).ToList());
        }

        public void Toolbar(string strTextOrIcon)
        {
            ToolbarItem objItem = ToolbarItems().First(objTool => objTool.Text == strTextOrIcon || (objTool.IconImageSource as FileImageSource)?.File == strTextOrIcon);
            Run(() =>
            {
                if (!objItem.IsEnabled)
                {
                    throw new InvalidOperationException("The toolbar item " + strTextOrIcon + " is disabled");
                }
                ((IMenuItemController)objItem).Activate();
            });
        }

        public void Type(InputView objInput, string strText)
        {
            Run(() =>
            {
                RequireUsable(objInput);
                // The whole text is set at once, so TextChanged fires once, Completed never fires
                // and MaxLength is not applied, unlike typing on Android.
                objInput.Text = strText;
            });
        }

        // The user taps the list row that shows the text.
        public void SelectRow(string strText)
        {
            // Found and tapped in one step, as a list that reloads replaces its rows.
            bool blnTapped = WaitFor(() =>
            {
                TextCell objCell = Elements().OfType<TextCell>().FirstOrDefault(objFound => objFound.Text == strText);
                // Setting SelectedItem raises ItemSelected but not ItemTapped, whereas a tap on an
                // Android row raises ItemTapped as well.
                if (objCell != null)
                {
                    ((ListView)objCell.Parent).SelectedItem = objCell.BindingContext;
                }
                return objCell != null;
            });
            if (!blnTapped)
            {
                throw new InvalidOperationException("No row " + strText + " on the screen:\n" + Screen());
            }
        }

        public void Select(Picker objPicker, int intIndex)
        {
            // Neither this nor Check, Pinch or Pan requires the view to be visible and enabled, so
            // a disabled control still takes the input here.
            Run(() => objPicker.SelectedIndex = intIndex);
        }

        public void Check(CheckBox objCheckBox, bool blnChecked)
        {
            Run(() => objCheckBox.IsChecked = blnChecked);
        }

        // A two-finger pinch about a point given relative to the view (0.5, 0.5 is its middle).
        public void Pinch(View objView, double dblScale, Point objOrigin)
        {
            Run(() =>
            {
                foreach (PinchGestureRecognizer objPinch in objView.GestureRecognizers.OfType<PinchGestureRecognizer>())
                {
                    // The whole pinch arrives as one update carrying the full scale, whereas a
                    // device sends many small ones. Pan does the same with its totals.
                    objPinch.SendPinchStarted(objView, objOrigin);
                    objPinch.SendPinch(objView, dblScale, objOrigin);
                    objPinch.SendPinchEnded(objView);
                }
            });
        }

        public void Pan(View objView, double dblTotalX, double dblTotalY)
        {
            Run(() =>
            {
                foreach (PanGestureRecognizer objPan in objView.GestureRecognizers.OfType<PanGestureRecognizer>())
                {
                    objPan.SendPanStarted(objView, 1);
                    objPan.SendPan(objView, dblTotalX, dblTotalY, 1);
                    objPan.SendPanCompleted(objView, 1);
                }
            });
        }

        private static void RequireUsable(VisualElement objView)
        {
            for (Element objElement = objView; objElement != null; objElement = objElement.Parent)
            {
                if (objElement is VisualElement objVisual && (!objVisual.IsVisible || !objVisual.IsEnabled))
                {
                    throw new InvalidOperationException("The view is hidden or disabled: " + Describe(objView));
                }
            }
        }

        // The current screen as text.
        public string Screen()
        {
            return Run(() =>
            {
                StringBuilder sbScreen = new StringBuilder();
                List<Page> lstPages = Visible(objApplication.MainPage);
                sbScreen.AppendLine("== " + string.Join(" > ", lstPages.Select(objPage => objPage.Title ?? objPage.GetType().Name)));
                foreach (TabbedPage objTabs in lstPages.OfType<TabbedPage>())
                {
                    sbScreen.AppendLine("Tabs: " + string.Join(" | ", objTabs.Children.Select(objTab => objTab == objTabs.CurrentPage ? "[" + objTab.Title + "]" : objTab.Title)));
                }
                List<string> lstTools = ToolbarItems().Select(objTool => (objTool.Text ?? (objTool.IconImageSource as FileImageSource)?.File) + (objTool.IsEnabled ? "" : " (disabled)")).ToList();
                if (lstTools.Count > 0)
                {
                    sbScreen.AppendLine("Toolbar: " + string.Join(" | ", lstTools));
                }
                foreach (Element objElement in Elements())
                {
                    string strLine = Describe(objElement);
                    if (strLine != null)
                    {
                        sbScreen.AppendLine(strLine);
                    }
                }
                if (Alerts.Count > 0)
                {
                    sbScreen.AppendLine("Last alert: " + Alerts.Last());
                }
                if (HeadlessDevice.OpenedUris.Count > 0)
                {
                    sbScreen.AppendLine("Device opened: " + HeadlessDevice.OpenedUris.Last());
                }
                if (HeadlessDevice.ShareRequests.Count > 0)
                {
                    ShareTextRequest objShare = HeadlessDevice.ShareRequests.Last();
                    sbScreen.AppendLine("Device shared: " + objShare.Title + " / " + objShare.Text.Replace("\r\n", " | "));
                }
                return sbScreen.ToString();
            });
        }

        private static string Describe(Element objElement)
        {
            switch (objElement)
            {
                case Label objLabel when objLabel.Opacity > 0 && !string.IsNullOrEmpty(objLabel.Text):
                    return "Label: " + objLabel.Text.Replace("\r\n", " | ").TrimEnd(' ', '|');
                case Entry objEntry:
                    return "Entry (" + objEntry.Placeholder + "): " + (objEntry.IsPassword && !string.IsNullOrEmpty(objEntry.Text) ? "****" : objEntry.Text) + (objEntry.IsEnabled ? "" : " (disabled)");
                case Editor objEditor:
                    return "Editor (" + objEditor.Placeholder + "): " + objEditor.Text;
                case Picker objPicker:
                    return "Picker (" + objPicker.Title + "): " + (objPicker.SelectedIndex < 0 ? "" : objPicker.Items[objPicker.SelectedIndex]);
                case CheckBox objCheckBox:
                    return "CheckBox: " + (objCheckBox.IsChecked ? "[x]" : "[ ]");
                case Button objButton:
                    return "Button: " + objButton.Text + (objButton.IsEnabled ? "" : " (disabled)");
                case ImageButton objImageButton:
                    return "Photo: " + (objImageButton.Source as FileImageSource)?.File;
                case ProgressBar objProgress:
                    return "Progress: " + objProgress.Progress.ToString("0.00");
                case Image objImage when objImage.Source is UriImageSource objUri:
                    return "Image: " + objUri.Uri;
                case TextCell objCell:
                    return "Row: " + objCell.Text + (string.IsNullOrEmpty(objCell.Detail) ? "" : " - " + objCell.Detail);
                case ViewCell _:
                    return "Row:";
                case Map objMap:
                    StringBuilder sbMap = new StringBuilder("Map:");
                    foreach (Pin objPin in objMap.Pins)
                    {
                        sbMap.Append("\n  Pin: " + objPin.Label + " - " + objPin.Address + " at " + objPin.Position.Latitude + ", " + objPin.Position.Longitude);
                    }
                    if (objMap.VisibleRegion != null)
                    {
                        sbMap.Append("\n  Region: " + objMap.VisibleRegion.Center.Latitude + ", " + objMap.VisibleRegion.Center.Longitude
                            + " span " + objMap.VisibleRegion.LatitudeDegrees + " x " + objMap.VisibleRegion.LongitudeDegrees);
                    }
                    return sbMap.ToString();
                default:
                    return null;
            }
        }
    }
}
