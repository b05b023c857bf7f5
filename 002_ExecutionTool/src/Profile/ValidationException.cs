using System;

namespace ExecutionTool.Profile
{
    /// <summary>
    /// The validation error exceptions.
    /// </summary>
    public class ValidationException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ValidationException"/> class.
        /// </summary>
        /// <param name="message">The user friendly message.</param>
        /// <param name="profileName">Name of the profile.</param>
        public ValidationException(string message, string profileName)
            : base(message)
        {
            // Kept so a failure across several profiles can be tied to the profile that caused it.
            this.ProfileName = profileName;
        }

        /// <summary>
        /// Gets the name of the profile.
        /// </summary>
        /// <value>
        /// The name of the profile.
        /// </value>
        public string ProfileName { get; private set; }

        /// <summary>
        /// Creates and returns a string representation of the current exception.
        /// </summary>
        /// <returns>
        /// A string representation of the current exception.
        /// </returns>
        public override string ToString()
        {
            // The profile name is prefixed to the full base text, which includes the stack trace.
            return string.Format("Profile Name [{0}]:{1}", this.ProfileName, base.ToString());
        }
    }
}
