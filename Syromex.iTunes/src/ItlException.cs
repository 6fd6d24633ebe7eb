/*
 * Defines an exception that carries a message and can wrap an underlying inner exception.
 */
namespace Syromex.iTunes
{
    using System;

    public class ItlException : Exception
    {
        public ItlException(string msg) : base(msg)
        {
        }

        public ItlException(string msg, Exception e) : base(msg, e)
        {
        }
    }
}
