/*
 * Handles SharePoint item-added and item-updated events by opening a RavenDB document session from
 * the shared store, wrapping it in an ActivityFeedService and passing the event properties to a
 * connector that publishes the update. Changes are saved only after the connector returns, so if
 * it throws, nothing from that event is committed.
 */
using Microsoft.SharePoint;
using Raven.Client;

namespace VelmeVel.ActivityFeed.Sharepoint
{
    public class ActivityFeedEventReceiverBase : SPItemEventReceiver
    {

        public override void ItemAdded(SPItemEventProperties properties)
        {
            using (IDocumentSession documentSession = ActivityFeedDocumentStore.Current.OpenSession())
            {
                IActivityFeedSharepointConnector connector = CreateConnector(new ActivityFeedService(documentSession));

                connector.OnItemEvent(properties, SPEventReceiverType.ItemAdded);

                documentSession.SaveChanges();
            }
        }

        public override void ItemUpdated(SPItemEventProperties properties)
        {
            using (IDocumentSession documentSession = ActivityFeedDocumentStore.Current.OpenSession())
            {
                IActivityFeedSharepointConnector connector = CreateConnector(new ActivityFeedService(documentSession));

                connector.OnItemEvent(properties, SPEventReceiverType.ItemUpdated);

                documentSession.SaveChanges();
            }
        }

        /// <summary>
        /// Lets subclasses supply a different connector; the base returns the default connector
        /// bound to the given service.
        /// </summary>
        protected virtual IActivityFeedSharepointConnector CreateConnector(IActivityFeedService activityFeedService)
        {
            return new ActivityFeedSharepointConnectorBase(activityFeedService);
        }
    }
}
