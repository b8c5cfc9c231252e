/*
 * Exception that carries two failures: the primary one as InnerException and a second one as
 * NestedException. The nested exception is saved and restored under the "NestedException"
 * serialization key, and ToString prints it after the primary one.
 */
using System;
using System.Runtime.Serialization;

namespace c
{
    [SerializableAttribute]
    class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        private System.Exception mNestedException;

        /// <summary>
        /// Placeholders are {0} the runtime type, {1} the message, {2} the primary exception text
        /// and {3} the nested exception text.
        /// </summary>
        const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";

        /// <summary>
        /// Deserialization constructor; it reads the value that GetObjectData stored, so the two
        /// key strings must stay identical.
        /// </summary>
        protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            NestedException = (System.Exception)info.GetValue("NestedException", typeof(System.Exception));
        }

        public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException)
            : base(message, innerException)
        {
            NestedException = nestedException;
        }

        public System.Exception NestedException
        {
            get
            {
                return mNestedException;
            }
            set
            {
                mNestedException = value;
            }
        }

        public override string ToString()
        {
            // A null inner or nested exception becomes an empty string, so the output still shows
            // both start and end markers.
            string innerText = base.InnerException != null ? base.InnerException.ToString() : string.Empty;
            string nestedText = this.NestedException != null ? this.NestedException.ToString() : string.Empty;

            object[] args = new object[4];
            // base.GetType() still returns the runtime type, so a subclass prints its own name.
            args[0] = base.GetType();
            args[1] = base.Message ?? string.Empty;
            args[2] = innerText;
            args[3] = nestedText;
            return string.Format(formatString, args);
        }

        /// <summary>
        /// Calls base first so the primary exception data is stored, then adds the nested exception
        /// under its declared type System.Exception.
        /// </summary>
        [System.Security.SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("NestedException", this.NestedException, typeof(System.Exception));
        }
    }
}
