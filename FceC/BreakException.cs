/*
 * Exception type thrown when a break request stops a wait; it only forwards its three constructors
 * to Exception.
 */
using System;

namespace FceC
{
    public class BreakException : Exception
    {
        public BreakException()
        {
        }

        public BreakException(string message)
            : base(message)
        {
        }

        public BreakException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
