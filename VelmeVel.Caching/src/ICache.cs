/*
 * A string-keyed cache of class values, each inserted with an absolute expiry.
 */
using System;

namespace VelmeVel.Caching
{
    public interface ICache<T>
        where T : class
    {
        void InsertValue(string key, T value, DateTime absoluteExpiration);

        T GetValue(string key);

        void EvictValue(string key);
    }
}
