/*
 * Tests FileBasedCache<string> through its ICache operations in a temporary directory that is new
 * for each test instance and deleted in Dispose. The cache keeps a journal file named keys there,
 * whose fields are separated by "|". A second cache on the same directory rebuilds its contents by
 * replaying that journal, so several tests dispose the first cache before opening the second.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using VelmeVel.Caching;
using Xunit;

namespace VelmeVel.Tests
{
    public class FileBasedCacheTests : IDisposable
    {
        readonly string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        FileBasedCache<string> NewCache()
        {
            // The delegates set the stored form: UTF-8 bytes without a byte-order mark, read back
            // to the end of the stream.
            return new FileBasedCache<string>(directory,
                (value, stream) => stream.Write(Encoding.UTF8.GetBytes(value)),
                stream => new StreamReader(stream, Encoding.UTF8).ReadToEnd());
        }

        public void Dispose()
        {
            Directory.Delete(directory, true);
        }

        [Fact]
        public void PutValueComesBackAndASecondPutReplacesIt()
        {
            using (var cache = NewCache())
            {
                cache.InsertValue("greeting", "hello", DateTime.Now.AddHours(1));
                Assert.Equal("hello", cache.GetValue("greeting"));

                // A second insert under the same key must replace the value, not keep the first.
                cache.InsertValue("greeting", "hi", DateTime.Now.AddHours(1));
                Assert.Equal("hi", cache.GetValue("greeting"));
            }
        }

        [Fact]
        public void NewCacheReplaysTheJournal()
        {
            var expiry = DateTime.Now.AddHours(1);
            using (var cache = NewCache())
            {
                // Covers a put, an evict, a put again after an evict, and a key containing the
                // journal's separator. Replay must give "1", nothing, "4" and "5".
                cache.InsertValue("kept", "1", expiry);
                cache.InsertValue("evicted", "2", expiry);
                cache.EvictValue("evicted");
                cache.InsertValue("back", "3", expiry);
                cache.EvictValue("back");
                cache.InsertValue("back", "4", expiry);
                cache.InsertValue("a|b", "5", expiry);
            }

            using (var cache = NewCache())
            {
                Assert.Equal("1", cache.GetValue("kept"));
                Assert.Null(cache.GetValue("evicted"));
                Assert.Equal("4", cache.GetValue("back"));
                Assert.Equal("5", cache.GetValue("a|b"));
            }
        }

        [Fact]
        public void JournalWrittenFromManyThreadsReplays()
        {
            var expiry = DateTime.Now.AddHours(1);
            using (var cache = NewCache())
            {
                // There are 20000 inserts from many threads at once, and each odd key is evicted
                // right after its insert. Replay must still find every even key and no odd one.
                Parallel.For(0, 20000, i =>
                {
                    cache.InsertValue("key" + i, "value" + i, expiry);
                    if (i % 2 == 1) cache.EvictValue("key" + i);
                });
            }

            using (var cache = NewCache())
            {
                for (var i = 0; i < 20000; i++)
                    Assert.Equal(i % 2 == 0 ? "value" + i : null, cache.GetValue("key" + i));
            }
        }

        [Fact]
        public void ExpiredValueIsNullAndItsEntryIsDeleted()
        {
            using (var cache = NewCache())
            {
                // An expiry a minute in the past makes the value stale at once. GetValue returns
                // null and deletes the entry, leaving a DEL line last in the journal and only the
                // journal file in the directory.
                cache.InsertValue("old", "stale", DateTime.Now.AddMinutes(-1));
                Assert.Null(cache.GetValue("old"));
            }

            var journal = File.ReadAllLines(Path.Combine(directory, "keys"));
            Assert.StartsWith("DEL|", journal[journal.Length - 1]);
            Assert.EndsWith("|old", journal[journal.Length - 1]);
            Assert.Single(Directory.GetFiles(directory));
        }

        [Fact]
        public void UnknownJournalCommandFailsTheConstructor()
        {
            Directory.CreateDirectory(directory);
            // A journal line with a command the cache does not know must make the constructor
            // throw InvalidOperationException naming that command.
            File.WriteAllText(Path.Combine(directory, "keys"), "PUT|" + Guid.NewGuid() + "|key\n");

            var ex = Assert.Throws<InvalidOperationException>(() => NewCache());
            Assert.Contains("PUT", ex.Message);
        }

        [Fact]
        public void EmptyKeyIsRefused()
        {
            using (var cache = NewCache())
            {
                // Each of the three operations refuses an empty or null key with
                // ArgumentNullException.
                Assert.Throws<ArgumentNullException>(() => cache.InsertValue("", "x", DateTime.Now));
                Assert.Throws<ArgumentNullException>(() => cache.GetValue(""));
                Assert.Throws<ArgumentNullException>(() => cache.EvictValue(null));
            }
        }
    }
}
