using System.Collections.Generic;
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace TordeNia.Models
{
    //Visitlog Model
    // Visitlog model represents a Visit log a loggedin user has left against a bond location
    public class VisitLog
    {
        /// <summary>
        /// No [PrimaryKey] here; subclasses such as CurrentVisitLogs add their own key for their
        /// table.
        /// </summary>
        public int Id { get; set; }
       
        // Vars for all the different fields of equiped 
        public string DisplayName { get; set; }
        
        
        public string VisitLogText { get; set; }
        public string UpdatedDate { get; set; }
        
        
        
        public string VisitDate { get; set; }
        public bool VisitDateVisible { get; set; }
        // This is stored in the database as a blob in VisitLogImagesBlobbed
        [TextBlob("VisitLogImagesBlobbed")]
        public List<VisitLogImage> VisitLogImages { get; set; }
        
        // Its stored as text in the database
        public string VisitLogImagesBlobbed { get; set; }
        /// <summary>
        /// The Visible flags drive what a view shows; nothing here keeps them in line with the data
        /// they describe.
        /// </summary>
        public bool VisitLogImagesVisible { get; set; }
        public bool VisitLogTextVisible { get; set; }
        public bool IsCurrentUserVisitLog { get; set; }
        
        /// <summary>
        /// Links a reply to the Id of the log it answers.
        /// </summary>
        public int VisitLogReplyToFk { get; set; }
        
    }
}
