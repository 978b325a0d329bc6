namespace VALMEBEX.IceLink
{
    /// <summary>
    /// An error, returned where a step could not be done.
    /// </summary>
    public class Error
    {
        /// <summary>
        /// Creates an error with a description.
        /// </summary>
        public Error(string description)
        {
            Description = description;
        }

        /// <summary>
        /// Gets the description.
        /// </summary>
        public string Description { get; private set; }

        /// <summary>
        /// Gets the description.
        /// </summary>
        public override string ToString()
        {
            // Returns the description as given, including null, so an Error prints as its
            // description.
            return Description;
        }
    }
}
