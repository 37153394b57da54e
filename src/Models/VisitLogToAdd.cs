using System.Collections.Generic;

namespace TordeNia.Models
{
    // VisitlogToAdd Model
    // This mdoel represents a visitlog ready to add and is just a holder
    // Just a Holder real VisitLogToAdd just describes adding not the actual thing. 
    internal class VisitLogToAdd : VisitLog
    {
        /// <summary>
        /// Images waiting for upload, kept apart from the inherited VisitLogImages, which holds
        /// images already stored.
        /// </summary>
        public List<VisitLogImageToAdd> VisitLogImagesToAdd { get; set; }
    }
}
