/*
 * Checks the shape of the arguments first. It then opens the cache on the directory with UTF-8
 * write and read delegates, runs put, get or evict, and disposes the cache before returning. Exit
 * code 2 means bad usage, 1 means a refused key and 0 means success.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using VelmeVel.Caching;

namespace VelmeVel.Caching.Example
{
    /// <summary>
    /// Runs one command on a FileBasedCache of UTF-8 strings kept in the directory named first.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            int minutes = 60;
            // put needs a key and a value and takes optional whole minutes, 60 by default, so "dir
            // put k v 5" expires in five minutes. get and evict take exactly a key. An unparsable
            // minutes value fails validation.
            bool valid = args.Length >= 3 && (args[1] == "put"
                ? (args.Length == 4 || (args.Length == 5 && int.TryParse(args[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out minutes)))
                : args.Length == 3 && (args[1] == "get" || args[1] == "evict"));
            if (!valid)
            {
                Console.Error.WriteLine("usage: CacheExample <dir> put <key> <value> [minutes] | <dir> get <key> | <dir> evict <key>");
                return 2;
            }

            using (var cache = new FileBasedCache<string>(args[0],
                (value, stream) => stream.Write(Encoding.UTF8.GetBytes(value)),
                stream => new StreamReader(stream, Encoding.UTF8).ReadToEnd()))
            {
                try
                {
                    if (args[1] == "put")
                        cache.InsertValue(args[2], args[3], DateTime.Now.AddMinutes(minutes));
                    else if (args[1] == "get")
                        Console.WriteLine(cache.GetValue(args[2]) ?? "(not found)");
                    else
                        cache.EvictValue(args[2]);
                }
                catch (ArgumentNullException ex)
                {
                    // An empty or null key is refused with ArgumentNullException; its message goes
                    // to standard error.
                    Console.Error.WriteLine(ex.Message);
                    return 1;
                }
            }
            return 0;
        }
    }
}
