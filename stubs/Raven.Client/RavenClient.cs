// Small working replacement for the RavenDB client, which is not served here and has no server
// to talk to: an in-memory document store whose sessions commit what they stored only on
// SaveChanges().
using System;
using System.Collections.Generic;
using System.Linq;

namespace Raven.Client
{
    public interface IDocumentStore
    {
        IDocumentStore Initialize();

        IDocumentSession OpenSession();
    }

    public interface IDocumentSession : IDisposable
    {
        void Store(object entity);

        void SaveChanges();

        IQueryable<T> Query<T>();
    }
}

namespace Raven.Client.Document
{
    public class DocumentStore : IDocumentStore
    {
        readonly List<object> documents = new List<object>();

        public string ConnectionStringName { get; set; }

        public IDocumentStore Initialize()
        {
            // ConnectionStringName is never read here; RavenDB's Initialize connects by the named
            // connection string from configuration.
            return this;
        }

        public IDocumentSession OpenSession()
        {
            return new DocumentSession(documents);
        }

        class DocumentSession : IDocumentSession
        {
            readonly List<object> documents;
            readonly List<object> stored = new List<object>();

            public DocumentSession(List<object> documents)
            {
                this.documents = documents;
            }

            public void Store(object entity)
            {
                stored.Add(entity);
            }

            public void SaveChanges()
            {
                documents.AddRange(stored);
                stored.Clear();
            }

            public IQueryable<T> Query<T>()
            {
                return documents.OfType<T>().ToList().AsQueryable();
            }

            public void Dispose()
            {
                stored.Clear();
            }
        }
    }
}
