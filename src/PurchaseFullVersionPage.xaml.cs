/*
 * Sells the "full_version" in-app product from this page. Each time the page appears, the button
 * label picks up the localised unlock price held by MainPage.objAdvert. Tapping the button runs
 * PurchaseItem, which connects to the billing service, requests the purchase and acknowledges it
 * on Android.
 */
using System;
using Plugin.InAppBilling;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TordeNia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PurchaseFullVersionPage : ContentPage
    {
        public PurchaseFullVersionPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            
            // The label is rebuilt on every appearance, so it shows the price value current at
            // that moment.
            BtnPurchaseFullVersion.Text = "Upgrade To Full Version (" + MainPage.objAdvert.LocalisedUnlockPrice + ")";
        }

        private async void BtnPurchaseFullVersion_Clicked(object sender, EventArgs e)
        {
            // The bool result is not used; the outcome reaches the user only through alerts raised
            // inside PurchaseItem.
            await PurchaseItem("full_version", "");
        }

        public async Task<bool> PurchaseItem(string productId, string payload)
        {
            var billing = CrossInAppBilling.Current;

            try
            {
                var connected = await billing.ConnectAsync(true);
                if (!connected)
                {
                    //Couldn't connect
                    return false;
                }

                var purchase = await billing.PurchaseAsync(productId, ItemType.InAppPurchase, null);

                //Possibility that a null came through.
                if (purchase == null)
                {
                    //did not purchase
                    return false;
                }
                else
                {
                    if (Device.RuntimePlatform == "Android")
                    {
                        if (purchase.State == PurchaseState.Purchased)
                        {
                            // Only purchases in the Purchased state are acknowledged; in any other
                            // state, and on any other platform, the purchase is returned without
                            // acknowledging.
                            var result = await billing.AcknowledgePurchaseAsync(purchase.PurchaseToken);
                        }
                    }

                    // Any non-null purchase yields true, whatever its State.
                    return true;
                }
            }
            catch (InAppBillingPurchaseException purchaseEx)
            {
                // Exceptions carrying exactly this message end silently; any other message is
                // shown in an alert.
                if (purchaseEx.Message != "Unable to process purchase.")
                    await DisplayAlert("Error", purchaseEx.Message.ToString(), "OK");

                return false;
            }
            catch (Exception ex)
            {
                await DisplayAlert("Issue Connecting", ex.ToString(), "OK");

                return false;
            }
            finally
            {
                // Runs after every return and exception above, so each connect attempt is paired
                // with a disconnect.
                await billing.DisconnectAsync();
            }
        }
    }
}
