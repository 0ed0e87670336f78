using System;

namespace PelmeTro.Exceptions
{
    /// <summary>
    /// Exception raised when not authenticated
    /// </summary>
    public class FCOCNotAuthenticatedException : Exception
    {
        /// <summary>
        /// constructor
        /// </summary>
        public FCOCNotAuthenticatedException()
            : base()
        {

        }
    }
}
