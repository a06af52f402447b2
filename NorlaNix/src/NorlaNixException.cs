/*
 * Derives from Exception, and each constructor passes its arguments unchanged to the matching base
 * constructor.
 */
using System;

namespace NorlaNix
{
    public class NorlaNixException : Exception
    {
        public NorlaNixException()
        {
        }

        public NorlaNixException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Keeps the original failure as InnerException, so its stack trace survives the wrapping.
        /// </summary>
        public NorlaNixException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

}
