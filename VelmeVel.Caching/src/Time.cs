using System;

namespace VelmeVel.Caching
{
    /// <summary>
    /// The clock that cached values' absolute expiry is checked against.
    /// </summary>
    static class Time
    {
        public static DateTime Now
        {
            get { return DateTime.Now; }
        }
    }
}
