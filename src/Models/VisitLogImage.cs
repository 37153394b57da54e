using SQLite;

namespace TordeNia.Models
{
    // Visitlog image model
    // This model represents single visitlog image.
    public class VisitLogImage
    {
        // Needed by SQlite appropriate vars and fields. 
        [PrimaryKey]
        
        
        public int Id { get; set; }
        
        
        /// <summary>
        /// URL and Caption are what gets shown; VisitLogFK links the image to its visit log's Id.
        /// </summary>
        public string URL { get; set; }
        public string Caption { get; set; }
        
        
       
        public int VisitLogFK { get; set; }
        
        
        /// <summary>
        /// Held as text, not a number.
        /// </summary>
        public string VisitLogImageNumber { get; set; }

    }
}
