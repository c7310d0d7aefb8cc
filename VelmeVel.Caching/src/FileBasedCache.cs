/*
 * Keeps cached values on disk, one file per key named by a new GUID, with a "keys" journal of ADD
 * and DEL lines so the key-to-file map survives restarts. The constructor replays that journal
 * into an in-memory concurrent dictionary and then keeps it open for appending. InsertValue writes
 * an expiration header and the serialized value to a temp file, then swaps it into the key's file.
 * InsertValue, GetValue and EvictValue each lock that key's descriptor before touching its file. A
 * read that finds no file or an expired header evicts the key.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Collections.Generic;

namespace VelmeVel.Caching
{
    public class FileBasedCache<T> : ICache<T>, IDisposable
        where T : class
    {
        readonly string cacheDirectory;
        /// <summary>
        /// Maps each key to its descriptor. The descriptor objects double as per-key locks, so all
        /// callers for one key must get the same instance from here.
        /// </summary>
        readonly ConcurrentDictionary<string, FileDescriptor> fileLookup = new ConcurrentDictionary<string, FileDescriptor>();
        readonly Action<T, Stream> serialize;
        readonly Func<Stream, T> deserialize;
        /// <summary>
        /// Shared, synchronized appender to the "keys" journal. Each line has the form COMMAND|file
        /// name|key.
        /// </summary>
        readonly TextWriter fileNameLookupFile;

        /// <summary>
        /// Wraps the GUID file name. Its reference identity serves as the per-key lock and tells
        /// InsertValue whether its own descriptor won GetOrAdd.
        /// </summary>
        class FileDescriptor
        {
            public string FileName { get; private set; }

            public FileDescriptor(string fileName)
            {
                FileName = fileName;
            }

            public override string ToString()
            {
                Contract.Ensures(Contract.Result<string>() != null);

                return FileName;
            }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public FileBasedCache(string cacheDirectory, Action<T, Stream> serialize, Func<Stream, T> deserialize)
        {
            this.cacheDirectory = cacheDirectory;
            this.serialize = serialize;
            this.deserialize = deserialize;

            if (!Directory.Exists(cacheDirectory))
            {
                Directory.CreateDirectory(cacheDirectory);
            }

            var fileLookupPath = Path.Combine(cacheDirectory, "keys");

            if (File.Exists(fileLookupPath))
            {
                using (var reader = File.OpenText(fileLookupPath))
                {
                    string line;

                    while ((line = reader.ReadLine()) != null)
                    {
                        // Lines are parsed by fixed widths: a 3-character command, a separator, a
                        // 36-character GUID, another separator, then the rest of the line as the
                        // key. For "ADD|" + guid + "|a|b", the key is "a|b", so keys may contain
                        // the separator.
                        var command = line.Substring(0, "ADD".Length);

                        var fileName = line.Substring("ADD".Length + 1, Guid.Empty.ToString().Length);

                        var key = line.Substring("ADD".Length + 1 + fileName.Length + 1);

                        // Replay follows journal order, so a later DEL cancels an earlier ADD.
                        // TryAdd keeps the first file name if a key is added twice without a DEL.
                        switch (command)
                        {
                            case "ADD":
                                fileLookup.TryAdd(key, new FileDescriptor(fileName));
                                break;

                            case "DEL":
                                FileDescriptor d;
                                fileLookup.TryRemove(key, out d);
                                break;

                            default:
                                throw new InvalidOperationException(ExceptionMessage.Format("Unknown command: {0}.", command));
                        }
                    }
                }
            }

            // Opened only after replay finishes, since reading and appending use the same path.
            // Append mode keeps the existing history.
            fileNameLookupFile = TextWriter.Synchronized(new StreamWriter(File.Open(fileLookupPath, FileMode.Append)));
        }

        public void InsertValue(string key, T value, DateTime absoluteExpiration)
        {
            if (string.IsNullOrEmpty(key)) throw new ArgumentNullException("key");

            // The value is serialized outside any lock, so slow serialization doesn't block other
            // readers of this key.
            var tempFilePath = Path.GetTempFileName();

            using (var fileStream = File.OpenWrite(tempFilePath))
            {
                var binaryWriter = new BinaryWriter(fileStream);

                // An 8-byte expiration header comes first. GetValue reads it back before handing
                // the rest of the stream to deserialize.
                binaryWriter.Write(absoluteExpiration.ToBinary());

                serialize(value, fileStream);
            }

            var fileDescriptor = new FileDescriptor(Guid.NewGuid().ToString());

            // Only the call whose new descriptor was actually stored journals an ADD. Replacing a
            // value for an existing key reuses its file name and writes no journal line.
            var actualFileDescriptor = fileLookup.GetOrAdd(key, fileDescriptor);

            if (ReferenceEquals(actualFileDescriptor, fileDescriptor))
            {
                fileNameLookupFile.WriteLine("ADD" + "|" + actualFileDescriptor + "|" + key);
                fileNameLookupFile.Flush();
            }

            lock (actualFileDescriptor)
            {
                var filePath = Path.Combine(cacheDirectory, actualFileDescriptor.FileName);

                var tempFile = filePath + ".tmp";

                // The old file is moved aside to ".tmp" first because File.Move fails when the
                // target exists. GetValue looks for that ".tmp" while the swap is under way.
                if (File.Exists(filePath))
                {
                    File.Move(filePath, tempFile);
                }

                File.Move(tempFilePath, filePath);

                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
            }
        }

        public T GetValue(string key)
        {
            if (string.IsNullOrEmpty(key)) throw new ArgumentNullException("key");

            FileDescriptor fileDescriptor;

            if (!fileLookup.TryGetValue(key, out fileDescriptor)) return null;

            lock (fileDescriptor)
            {
                var filePath = Path.Combine(cacheDirectory, fileDescriptor.FileName);

                if (!File.Exists(filePath))
                {
                    filePath += ".tmp";
                }

                // If neither the file nor its ".tmp" exists, the key is dropped from the map and
                // journaled as deleted. The nested lock in EvictValue is on the same object, and
                // Monitor locks are reentrant.
                if (!File.Exists(filePath))
                {
                    EvictValue(key);
                    return null;
                }

                using (var fileStream = File.OpenRead(filePath))
                {
                    var binaryReader = new BinaryReader(fileStream);

                    var absoluteExpiration = DateTime.FromBinary(binaryReader.ReadInt64());

                    if (absoluteExpiration < Time.Now)
                    {
                        // The stream is closed before eviction so EvictValue can delete the file
                        // it points to.
                        fileStream.Close();
                        
                        EvictValue(key);
                        
                        return null;
                    }

                    return deserialize(fileStream);
                }
            }
        }

        public void EvictValue(string key)
        {
            if (string.IsNullOrEmpty(key)) throw new ArgumentNullException("key");

            FileDescriptor fileDescriptor;

            // Removing from the map first means only one of several concurrent evictions deletes
            // the files and writes the DEL line.
            if (!fileLookup.TryRemove(key, out fileDescriptor)) return;

            lock (fileDescriptor)
            {
                var filePath = Path.Combine(cacheDirectory, fileDescriptor.FileName);

                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                if (File.Exists(filePath + ".tmp"))
                {
                    File.Delete(filePath + ".tmp");
                }

                fileNameLookupFile.WriteLine("DEL" + "|" + fileDescriptor + "|" + key);
                fileNameLookupFile.Flush();
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Releases the append handle on the "keys" journal, which is the only resource the
            // cache holds open.
            fileNameLookupFile.Dispose();
        }
    }
}
