using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Plugin.InAppBilling;
using SQLite;

namespace TordeNia.Models
{
    // Advertisement model

    // This model contains all the advertisemnets that will appear on maain and location pages
    // It also marshalls the in-app purchases. 

    public class Advertisement
    {
        // Private class vars to hold the values. 

        private int intAdOffset;
        /// <summary>
        /// Header, image path, main text, colour and link are all filled by GetAdDetails from one
        /// server reply; they keep their old values if the reply starts with "0" or the request
        /// fails, and start as an empty advert on the grey fallback.
        /// </summary>
        private string strHeader = "";
        private string strImageHeaderPath = "";
        private string strMainText = "";
        private string strBackgroundColour = "c0c0c0";
        private string strLink = "";
        /// <summary>
        /// Filled only by GetProductPrice; stays null until that succeeds, so call it before
        /// GetAdDetails if unlock adverts should show a price.
        /// </summary>
        private string strLocalisedUnlockPrice;

        // This sets the basic settings in that HTTP is used to access internet content. 

        HttpClient client = new HttpClient();
        
        // This runs on start - It just sets the advertisement offset to 0. 
        
        public Advertisement()
        {
            // Offset 0 asks the server for the first advert; the stored "Ad Offset" setting is not
            // read here, so callers set AdOffset themselves to resume.
            this.AdOffset = 0;
        }

        // Properties

        public int AdOffset
        {
            get { return this.intAdOffset; }
            set { this.intAdOffset = value; }
        }

        public string Header
        {
            get { return this.strHeader; }
            set { this.strHeader = value; }
        }

        public string ImageHeaderPath
        {
            get { return this.strImageHeaderPath; }
            set { this.strImageHeaderPath = value; }
        }

        public string MainText
        {
            get { return this.strMainText; }
            set { this.strMainText = value; }
        }

        public string BackgroundColour
        {
            get { return this.strBackgroundColour; }
            set { this.strBackgroundColour = value; }
        }

        public string Link
        {
            get { return this.strLink; }
            set { this.strLink = value; }
        }

        public string LocalisedUnlockPrice  
        {
            get { return this.strLocalisedUnlockPrice; }
            set { this.strLocalisedUnlockPrice = value; }
        }

        // This subprogram checks if the given product ID has been purchased. 

        public async Task<bool> WasItemPurchased(string productId)
        {
            //Variables 

            //Connect to the billing system with the product ID that has been passed into the subprogram
            var billing = CrossInAppBilling.Current;

            // This is a try \ catch whic tries if it fails. 
            try
            {
                // Connect to billing 
                var connected = await billing.ConnectAsync();

                // If not connected then
                if (!connected)
                    return false;
                
                // get all purchases for the item discovered.  
                var purchases = await billing.GetPurchasesAsync(ItemType.InAppPurchase);
                // If any of the returned purchases is for the given product then:
                if (purchases?.Any(p => p.ProductId == productId) == true)
                    // Return true
                    return true;
            }
            //If there is a billing exception then
            catch (InAppBillingPurchaseException purchaseEx)
            {
                // Do nothing
            }
            //If there is a normal exception then
            catch (Exception ex)
            {
                // Do nothing
            }
            //In any case then
            finally
            {
                // Disconnect from the billing. 
                await billing.DisconnectAsync();
            }

            // This applies to all other paths through the subprogram. Send back a false value. 
            return false;
        }
        
        // This subprogram mainlines retrieving the advertisememt details from a site
        
        public async Task GetAdDetails()
        {
            // URL path I created to return advertisement details
            String strAdUrl = App.pstrServerUrl + "/app/get-ads.php?key=";
            
            // Stores reslts of the array plus the URL from the web server
            String strAdUrlWithKey;
            // Raw reply; fields are separated by the literal token <fieldend> and are expected in
            // a fixed order of at least seven fields, index 0 to 6.
            String strAdResults;
            
            // Array of the results which orignally are seperated by the token <fieldend>
            String[] result;
            // Index 0 is the advert type ("0" means nothing to show, "3" an unlock advert), 1
            // header, 2 image file name, 3 main text, 4 colour, 5 link, 6 the rotation flag. Fewer
            // than seven fields when index 0 is not "0" throws ArgumentOutOfRangeException.
            List<string> lstAdResults;
            
            // Int to store the current ad
            int intCurrentad = this.AdOffset;
            
            // take the int to string convert it and add it to URL path. 
            strAdUrlWithKey = strAdUrl + intCurrentad.ToString();
            
            // Send details to the server; a failed request is taken as the "0" reply
            try
            {
                strAdResults = await client.GetStringAsync(strAdUrlWithKey);
            }
            catch (Exception ex)
            {
                strAdResults = "0";
            }
            
            //Split resultsw by the token <fieldend>
            result = strAdResults.Split(new string[] {"<fieldend>"}, StringSplitOptions.None);

            //Convert split string to a list for easy of processing afterwards. 
            lstAdResults = result.ToList();
            
            // If the first result isn't a '0' then

            if (lstAdResults[0] != "0")
            {
                // create a Sqlite connection
                using (SQLiteConnection conn =
                    new SQLiteConnection(App.pstrDBFilePath, true))
                {
                    // Connect to the setting table
                    conn.CreateTable<Setting>();
                    
                    // If the add has been marked to be discarded then:
                    if (lstAdResults[6] == "0")
                    {
                        // Plus add one to the advert number
                        this.AdOffset = intCurrentad + 1;
                    }
                    // Otherwise then
                    else
                    {
                        // Restart at zero. 
                        this.AdOffset = 0;
                    }
                    // Save details in the local database.
                    string strSQLSettings = "update Setting set SettingValue = " + this.AdOffset.ToString() +
                                            " where Name = 'Ad Offset';";
                    // The offset is written before the display fields are copied, so the next call
                    // asks for the following advert even if copying the rest fails. With flag "0"
                    // and offset 2 the stored value becomes 3; any other flag stores 0. The update
                    // only changes an existing 'Ad Offset' row and adds none if it is missing.
                    conn.Query<Setting>(strSQLSettings);

                }
                
                //Copy the advertisement header
                if (lstAdResults[1] != "NULL")
                {
                    // The server sends the text "NULL" for an empty field; each field maps it to a
                    // default instead of showing that word.
                    this.Header = lstAdResults[1];
                }

                else
                {
                    this.Header = "";
                }

                // Copy the image header. 
                if (lstAdResults[2] != "NULL")
                {
                    // The server sends only a file name; it is joined to the fixed adverts folder,
                    // so "a.png" becomes ".../app/ads/a.png".
                    this.ImageHeaderPath = App.pstrServerUrl + "/app/ads/" + lstAdResults[2];
                }

                else
                {
                    this.ImageHeaderPath = "";
                }

                // If an advert is supposed to be ab unlock advert then
                if (lstAdResults[3] != "NULL")
                {
                    // For type "3" the localised price is added straight after the text with no
                    // separator, so the server text should end with a space or colon. If the price
                    // was never read, nothing is added.
                    this.MainText = lstAdResults[3];
                    
                    // Check if it is an unlock advert. 
                    if (lstAdResults[0] == "3")
                    {
                        // if it is then add the unlock price to the banner.
                        this.MainText += this.LocalisedUnlockPrice;

                    }

                }

                else
                {
                    // An empty main text stays empty even for an unlock advert, so no price is
                    // shown.
                    this.MainText = "";
                }

                // Copy background colour
                if (lstAdResults[4] != "NULL")
                {
                    this.BackgroundColour = lstAdResults[4];
                }

                else
                {
                    // Grey fallback given as six hex digits with no leading '#', the same form the
                    // server is expected to send.
                    this.BackgroundColour = "c0c0c0";
                }

                // Copy the link path. 
                if (lstAdResults[5] != "NULL")
                {
                    this.Link = lstAdResults[5];
                }

                else
                {
                    // "LOCAL" stands in for a missing link, so callers can test for that value
                    // instead of null.
                    this.Link = "LOCAL";
                }

            }


            }

        // This module retrieves the product price of the unlock to be displayed. 

        public async Task<bool> GetProductPrice()
        {
            // if the platform is not supported for billing then 
            if (!CrossInAppBilling.IsSupported) 
                // Well, not currently then. 
                return false; 
            
            // Create a billing client
            var billing = CrossInAppBilling.Current;

            // Create a try\catch
            try
            {
                // get the right product IDs. 
                string[] productIds = new[] { "full_version" };

                // Connect to the billing system. 
                var connected = await billing.ConnectAsync(true);

                // If we don't connect then
                if (!connected) 
                    // Send back false then. 
                    return false;
                
                //get the products that the product ids create. 
                var items = await billing.GetProductInfoAsync(ItemType.InAppPurchase, productIds);

                // loop through all the found IDs then:
                foreach (var item in items)
                {
                    //Check whether or not the item is the full version then:
                    if (item.ProductId == "full_version")
                    {
                        // Store the localised price. 
                        this.LocalisedUnlockPrice = item.LocalizedPrice;

                    }
                }

                // Send back true
                return true;

            }
            
            // If there is a billing exception then:
            catch (InAppBillingPurchaseException purchaseEx)
            {
                // Send back false
                return false;
            }
            // If there is a normal exception then:
            catch (Exception ex)
            {
                // Send back false
                return false;
            }
            // This is done in any case
            finally 
            {
                // Disconnect from the billing
                await billing.DisconnectAsync();
            }
            
        }
    }
}
