/*
 * Carries a validation failure out of a page's ValidateProperties. PropertiesPage catches it,
 * shows its message in an error dialog and keeps the user on that page. The constructors mirror
 * Exception's, including the serialization one.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace com.garmevan.console.guiutil
{
    /// <summary>
    /// Thrown by ValidateProperties() method of properties dialogs
    /// </summary>
    [Serializable]
    [SuppressMessage("ReSharper", "CheckNamespace")]
    public class PropertyException : Exception
    {
        public PropertyException()
        {
        }

        public PropertyException(string message) : base(message)
        {
        }

        public PropertyException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public PropertyException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
