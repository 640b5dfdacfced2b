#region Using Directives

using System;

#endregion

namespace MileLia
{
    /// <summary>
    /// Wrapper for exceptions thrown within MobileDevice.NET
    /// </summary>
    public class StartServiceException : Exception
    {
        /// <summary>
        /// Constructs a default StartServiceException
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public StartServiceException() : base() { }

        /// <summary>
        /// Constructs a StartServiceException with the supplied message
        /// </summary>
        /// <param name="message">Exception message</param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public StartServiceException(string message) : base(message) {}

        /// <summary>
        /// Constructs a StartServiceException with the supplied message and inner exception
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="inner">Exception that caused this exception</param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public StartServiceException(string message, Exception inner) : base(message, inner) {}
    }
}
