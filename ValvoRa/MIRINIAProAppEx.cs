using System;

namespace ValvoRa
{
    /// <summary>
    /// The base clas for exceptions raised by the Legacy Host SDK. Note that the inherited
    /// string Message indicates the Legacy Host return code in question.
    /// </summary>
    [Serializable]
    public class SCException : ApplicationException
    {
        /// <summary>
        /// Constructs an instance of SCException with the specified message and inner exception.
        /// </summary>
        /// <param name="message">The detail message.</param>
        /// <param name="innerException">Provides added context to the exception</param>
        public SCException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Constructs an instance of SCException with the specified message.
        /// </summary>
        /// <param name="message">The detail message.</param>
        public SCException(string message) : base(message) { }
        /// <summary>
        /// Leaves the Message text at the base class default.
        /// </summary>
        public SCException() : base() { }
    }

    /// <summary>
    /// The derived class for exceptions indicating the current logical screen could not be recognized.
    /// </summary>
    [Serializable]
    public class SCRecogException : SCException
    {
        /// <summary>
        /// Constructs an instance of SCRecogException with the specified message and inner exception.
        /// </summary>
        /// <param name="message">The detail message.</param>
        /// <param name="innerException">The SCException to link to this instance.</param>
        public SCRecogException(string message, SCException innerException) : base(message, innerException)
        {
            // Only the constructor that takes screenList and activeScreen sets these fields. Every
            // other constructor leaves them null.
            screenList = null;
            activeScreen = null;
        }
        public SCRecogException(string message, string screenList, string activeScreen) : base(message)
        {
            this.screenList = screenList;
            this.activeScreen = activeScreen;
        }
        /// <summary>
        /// Constructs an instance of SCRecogException with the specified message.
        /// </summary>
        /// <param name="message">The detail message.</param>
        public SCRecogException(string message) : base(message)
        {
            screenList = null;
            activeScreen = null;
        }

        /// <summary>
        /// Constructs an instance of SCRecogException with empty message.
        /// </summary>
        public SCRecogException() : base()
        {
            screenList = null;
            activeScreen = null;
        }
        /// <summary>
        /// Set only by the three-argument constructor, and null otherwise. Readers must allow for
        /// null.
        /// </summary>
        public string screenList;
        /// <summary>
        /// Provides the name of the last ScreenDef that was 'active' for this HostConnection
        /// prior to the returning of the null definition from Recog.
        /// </summary>
        public string activeScreen;
    }

}
