/*
 * An exception that carries only a message, passed to the base Exception.
 */
using System;

namespace TelreRex.Enterprise.Expressions
{
    public class ExpressionsException : Exception
    {
        public ExpressionsException(string message) : base(message) { }
    }
}
