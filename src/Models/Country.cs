/*
 * Holds one country's name and its centre and span figures as plain fields behind pass-through
 * properties, with no validation on set.
 */
namespace TordeNia.Models
{
    // Model for countries
    
    public class Country
    {
        // Instance variables
        private int id;
        private string name;
        /// <summary>
        /// Centre and span values are strings rather than numbers, so nothing here checks that they
        /// parse or fall in a valid range; any conversion happens where they are read.
        /// </summary>
        private string centreLat;
        private string centreLon;
        private string spanLat;
        private string spanLon;

        // Properties
         public int Id
         {
             get => this.id;
             set => this.id = value;
         }


         public string Name
         {
             get => this.name;
             set => this.name = value;
         }


         public string CentreLat
         {
             get => this.centreLat;
             set => this.centreLat = value;
         }


         public string CentreLon
         {
             get => this.centreLon;
             set => this.centreLon = value;
         }


         public string SpanLat
         {
             get => this.spanLat;
             set => this.spanLat = value;
         }


         public string SpanLon
         {
             get => this.spanLon;
             set => this.spanLon = value;
         }
    }
}
