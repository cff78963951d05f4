/*
 * Exception that carries the offending byte alongside its error message.
 */
using System;

namespace Zenvatix.Data.Opack
{
    class OpackDataException : Exception
    {
        public byte BadByte;

        public OpackDataException(byte data, string msg) : base(msg)
        {
            this.BadByte = data;
        }
    }
}
