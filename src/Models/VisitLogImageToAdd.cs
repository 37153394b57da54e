using Xamarin.Forms;

namespace TordeNia.Models
{
    // Visitlogimage model
    // This represents a visitlog image ready to be added and is just a holder. 
    internal class VisitLogImageToAdd : VisitLogImage
    {
        /// <summary>
        /// Holds the picked image before upload; it has no column mapping, so it is never saved.
        /// </summary>
        public ImageSource ImageSourceToAdd { get; set; }
    }
}
