using System;

namespace com.garmevan.console.common
{
    /// <summary>
    /// The name under which a retention setting is shown to the user.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class RetentionAttribute : Attribute
    {
        public RetentionAttribute(string description)
        {
            Description = description;
        }

        public string Description { get; }
    }
}
