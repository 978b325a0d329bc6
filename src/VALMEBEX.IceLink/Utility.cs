using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// General helpers.
    /// </summary>
    public static partial class Utility
    {
        /// <summary>
        /// Generates a random tie-breaker: when two offers cross, the side whose tie-breaker compares greater keeps its offer.
        /// </summary>
        public static string GenerateTieBreaker()
        {
            // Format "N" gives 32 lowercase hex digits with no hyphens, so every tie-breaker has
            // the same length.
            return Guid.NewGuid().ToString("N");
        }
    }
}
