#pragma warning disable 1591

namespace TordeNia.Droid {
    
    
    /// <summary>
    ///  Registered resources for easy referencing in code.
    /// </summary>
    public partial class Resource {
    }
}
#pragma warning restore 1591
