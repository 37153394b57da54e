using SQLite;

namespace TordeNia.Models
{
    // This is the main map model
    
    public class CurrentBondLocation : BondLocation
    {
        // You have to have a primary key with SQlite, I've used the PK suffix just to make it easier 
        // when looking at ti. 
        [PrimaryKey] 
        public int CurrentBondLocationPK { get; set; }
    }
}
