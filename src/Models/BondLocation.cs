/*
 * Holds one location's details as plain values. Every property just reads or writes its own
 * private field, with no checks or conversion. CurrentBondLocation inherits these fields and adds
 * an SQLite primary key, so the same shape can also be stored locally.
 */
namespace TordeNia.Models
{
    //Bond Location model

    // This just holds the lcoation while uploading and downloading. 

    public class BondLocation
    {
        // Instance variables to hold the location
        private int id;
        /// <summary>
        /// Nothing restricts these strings, so null or empty values pass through unchanged.
        /// </summary>
        private string title;
        private string mainImage;
        private string description;
        private string cityCountry;
        private string films;
        /// <summary>
        /// Latitude and longditude are kept as text, so any parsing into numbers or range checking
        /// has to be done by the code that reads them.
        /// </summary>
        private string latitude;
        private string longditude;
        private string mainImageSource;

        // Properties

        public int Id
        {
            // Id is a plain int that stays 0 until it is set.
            get => this.id;
            set => this.id = value;
        }


        public string Title
        {
            get => this.title;
            set => this.title = value;
        }


        public string MainImage
        {
            get => this.mainImage;
            set => this.mainImage = value;
        }


        public string Description
        {
            get => this.description;
            set => this.description = value;
        }


        public string CityCountry
        {
            get => this.cityCountry;
            set => this.cityCountry = value;
        }
        

        public string Films
        {
            get => this.films;
            set => this.films = value;
        }

        public string Latitude
        {
            get => this.latitude;
            set => this.latitude = value;
        }


        public string Longditude
        {
            get => this.longditude;
            set => this.longditude = value;
        }


        public string MainImageSource
        {
            get => this.mainImageSource;
            set => this.mainImageSource = value;
        }
    }
}
