using System;
using SRCommon;

namespace DetectorLibrary
{
    /// <summary>
    /// Detector exceptions Inheirt from ApplicationException
    /// </summary>
    public class DetectorException : ApplicationException
    {
        /// <summary>
        /// Default constructor. It constructs a new empty instance of the DetectorException class.
        /// </summary>
        public DetectorException()
            : base()
        {
        }

        /// <summary>
        /// It constructs a new instance of the DetectorException class with a specified error string message.
        /// </summary>
        /// <param name="msg"> An error string message </param>
        public DetectorException(string msg)
            : base(msg)
        {
        }

        /// <summary>
        /// It constructs a new instance of the DetectorException class with a specified error string message
        /// and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="msg"> An error string message </param>
        /// <param name="innerExp"> Contains structured information about an error that occurs while an application is running. </param>
        public DetectorException(string msg, Exception innerExp)
            : base(msg, innerExp)
        {
        }
    }
}
