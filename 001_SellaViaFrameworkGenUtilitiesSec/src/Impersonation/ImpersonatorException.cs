/*
 * Exception type with no members of its own, offering the standard Exception constructors, each
 * passing its arguments straight to the base class.
 */
using System;
using System.Runtime.Serialization;

namespace SellaVia.FrameworkGen.Utilities.Security.Impersonation
{
    public class ImpersonatorException : Exception
    {
        #region Constructors

        public ImpersonatorException() : base(){}

        public ImpersonatorException(string message) : base(message){}

        public ImpersonatorException(string message, Exception innerException) : base(message, innerException){}

        /// <summary>
        /// Lets serialized instances be rebuilt, with the base class restoring the stored exception
        /// state.
        /// </summary>
        public ImpersonatorException(SerializationInfo info, StreamingContext context) : base(info, context){}

        #endregion // Constructors
    }
}
