using System;

namespace TordeNia.Extensions
{
    // Extension to basic types
    public static class DoubleExtensions
    {
        // This sub program is added to standard library functions
        public static double Clamp(this double self, double min, double max)
        {
            // Max is applied first, then Min, so when min is above max the result is always max.
            // For example, 5.Clamp(0, 3) gives 3.
            return Math.Min(max, Math.Max(self, min));
        }
    }
}
