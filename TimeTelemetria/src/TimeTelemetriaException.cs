/*
 * Exception type with no state of its own; each constructor hands its arguments to the matching
 * Exception constructor, so message and cause are kept by the base class.
 */
using System;

namespace TimeTelemetria
{
    [Serializable]
    class TimeTelemetriaException : Exception
    {
        public TimeTelemetriaException ()
        {
        }

        public TimeTelemetriaException ( string message )
            : base ( message )
        {
        }

        public TimeTelemetriaException ( string message, Exception innerException )
            : base ( message, innerException )
        {
        }

        /// <summary>
        /// The formatter calls this when deserializing to restore the base fields; without it the
        /// exception could be serialized but not rebuilt.
        /// </summary>
        protected TimeTelemetriaException ( System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context )
            : base ( info, context )
        {
        }
    }
}
