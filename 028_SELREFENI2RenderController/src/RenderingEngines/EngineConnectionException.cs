using System;
using System.Runtime.Serialization;

namespace SELREFEN.I2.RenderController.RenderingEngines {
    /// <summary>
    /// Wraps an exception occuring while trying to connect
    /// to a rendering engine.
    /// </summary>
    [Serializable()]
    class EngineConnectionException : Exception {
        /// <summary>
        /// Every message starts with this text; new EngineConnectionException("timeout") gives "The
        /// connection to the rendering engine is invalid. - timeout". The SerializationInfo
        /// constructor is what lets the Serializable attribute work when the exception is
        /// deserialized.
        /// </summary>
        private const string lostConnectionMsg = "The connection to the rendering engine is invalid.";

        /// <summary>
        /// Initializes a new instance of the EngineConnectionException class.
        /// </summary>
        public EngineConnectionException()
            : base(lostConnectionMsg) {
        }

        /// <summary>
        /// Initializes a new instance of the EngineConnectionException class with a specified additional error message.
        /// </summary>
        /// <param name="additionalMessage">A description of the error.</param>
        public EngineConnectionException(string additionalMessage)
            : base(String.Format("{0} - {1}", lostConnectionMsg, additionalMessage)) {
        }

        /// <summary>
        /// Initializes a new instance of the EngineConnectionException class with a specified additional error message
        /// and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="additionalMessage">A description of the error.</param>
        /// <param name="e">The exception that is the cause of the initial exception. If not a null reference, the
        /// initial exception is raised in a catchblock that handles the inner exception.</param>
        public EngineConnectionException(string additionalMessage, Exception e)
            : base(String.Format("{0} - {1}", lostConnectionMsg, additionalMessage), e) {
        }

        /// <summary>
        /// Initializes a new instance of the EngineConnectionException class with serialized data.
        /// </summary>
        /// <param name="si">The <see cref="SerializationInfo"/> that holds the serialized object
        /// data about the exception being thrown.</param>
        /// <param name="sc">The <see cref="StreamingContext"/> that contains contextual iformation
        /// about the source or destination.</param>
        public EngineConnectionException(SerializationInfo si, StreamingContext sc)
            : base(si, sc) {
        }
    }
}
