/*
 * An exception that carries a title alongside its message, both fixed when it is constructed.
 */
using System;

namespace com.garmevan.console.guiutil

{
    public class ExceptionWithTitle : Exception
    {
        public string Title { get; }

        public ExceptionWithTitle(string title, string message) : base(message)
        {
            this.Title = title;
        }
    }
}
