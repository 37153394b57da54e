using Xamarin.Essentials;

namespace TordeNia.Models
{
    
    // This is actually a utility rather than a model. 
    public class NetConnection
    {
        // Instance variable to hold the conncetion status
        private bool connected;

        // A property for the connection
        public bool Connected
        {
            get => this.connected;
            set => this.connected = value;
        }

        // This checks the currnet coonection status
        // it uses the Xamairin essential frameworks and libararies. 
        public bool CheckNetConnection()
        {
            // Only full internet access counts; a local-only or captive-portal network reports
            // false.
            if (Connectivity.NetworkAccess == NetworkAccess.Internet)
            {
                // The result is also stored in Connected, so later reads give the last check
                // without calling Connectivity again.
                this.Connected = true;
                return this.Connected;
            }
            this.Connected = false;
            return this.Connected;
        }

    }
}
