using System;

namespace DORLERIA.Exceptions
{
    /// <summary>
    /// Volume or repository doesn't support volume information
    /// </summary>
    public class VolumeInformationNotAvailableException :
        System.NotSupportedException
    {
        /// <summary>
        /// Constructs an instance of this class
        /// </summary>
        /// <param name="message">The message to use in the exception.</param>
        public VolumeInformationNotAvailableException(string message) :
            base(message)
        {
        }
    }
}
