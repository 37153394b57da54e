using SQLite;
using SQLiteNetExtensions.Attributes;
using Xamarin.Forms;

namespace TordeNia.Models
{
    // This model is used as a localised model to store visit logagainst. 
    internal class CurrentVisitLogs : VisitLog
    {
        // Primary keys are needed using sqlite add the currentvisitlogs Pk to make it easier to identifier. 
        [PrimaryKey]
        [AutoIncrement]
        public int CurrentVisitLogsPK { get; set; }
    }
}
