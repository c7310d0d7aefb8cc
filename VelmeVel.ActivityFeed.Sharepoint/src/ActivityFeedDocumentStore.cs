using System;
using Raven.Client;
using Raven.Client.Document;

namespace VelmeVel.ActivityFeed
{
    /// <summary>
    /// The feed's one document store, initialized on first use from the "ActivityFeed" connection
    /// string that the feature writes into web.config.
    /// </summary>
    public static class ActivityFeedDocumentStore
    {
        static readonly Lazy<IDocumentStore> current = new Lazy<IDocumentStore>(
            () => new DocumentStore { ConnectionStringName = "ActivityFeed" }.Initialize());

        public static IDocumentStore Current
        {
            get { return current.Value; }
        }
    }
}
