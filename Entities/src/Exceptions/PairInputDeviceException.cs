/*
 * Exception for input device pairing; it carries only a message.
 */
using System;

namespace Entities.Exceptions
{
    public class PairInputDeviceException : Exception
    {
        public PairInputDeviceException(string msg) : base(msg) { }
    }
}
