using SQLite;

namespace TordeNia.Models
{
    // User Details model
    
    // This holds all the details of a user so that when in offline mode the user's 
    // settings can be held within the database. 
    public class UserAccount   
    {
        // Has to have a primary key for sqlite
        [PrimaryKey]
        public int Id { get; set; }
        // These are the other vars that need holding and are requited. 
        [MaxLength(255)]
        public string Email { get; set; }
        
        
        /// <summary>
        /// No length limit is set, unlike Email and SessionID.
        /// </summary>
        public string Password { get; set; }
        
        
        /// <summary>
        /// Names over 15 characters break this limit on the column.
        /// </summary>
        [MaxLength(15)]
        public string DisplayName { get; set; }
        
        [MaxLength(255)]
        public string SessionID { get; set; }
        /// <summary>
        /// Kept as int flags rather than bool; the shown code does not set which values mean on.
        /// </summary>
        public int LoggedIn { get; set; }
        public int Remember { get; set; }
}
}
