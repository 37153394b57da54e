using SQLite;

// A class to store the local setting
namespace TordeNia.Models
{
    /// <summary>
    /// A setting is a name and value pair; the advert code looks up its row by Name, so names must
    /// be unique for an update to hit one row.
    /// </summary>
    public class Setting
    {
        // Sqlite needs a primary key in this case it is called an ID
        // and it is set to auto add. 
        [PrimaryKey]
        [AutoIncrement]
        public int Id { get; set; }
        
        // Vars to store the name of the setting and the actual value of the setting
        private string name;
        private string settingValue;

        // Props
         public string Name
        {
            get => this.name;
            set => this.name = value;
        }


        public string SettingValue
        {
            get => this.settingValue;
            set => this.settingValue = value;
        }
    }
}
