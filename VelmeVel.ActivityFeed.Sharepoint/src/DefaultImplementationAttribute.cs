using System;

namespace VelmeVel.ActivityFeed
{
    /// <summary>
    /// Names the class used for an interface when no other implementation is chosen.
    /// </summary>
    [AttributeUsage(AttributeTargets.Interface)]
    public sealed class DefaultImplementationAttribute : Attribute
    {
        public DefaultImplementationAttribute(Type type)
        {
            Type = type;
        }

        public Type Type { get; private set; }
    }
}
