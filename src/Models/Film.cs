/*
 * Keeps the same fields and pass-through properties as Country: a name plus centre and span values
 * stored as text, with no checks on what is set.
 */
namespace TordeNia.Models
{
    // Film Model

    public class Film
    {
        // Instance variables
        private int id;
        private string name;
        /// <summary>
        /// Because these coordinate values are strings, they may be null, empty or non-numeric, and
        /// callers converting them must handle that.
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
