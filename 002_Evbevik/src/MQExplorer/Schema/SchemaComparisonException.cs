/*
 * Declares an Exception subclass with three constructors that take a message, nothing, or a
 * message plus an inner exception.
 */
using System;

namespace MQExplorer.Schema
{
    public class SchemaComparisonException : Exception
    {
        public SchemaComparisonException(string message) : base(message) { }
        public SchemaComparisonException() { }
        public SchemaComparisonException(string message, Exception innerException) : base(message, innerException) { }
    }
}
