/*
 * Contract for turning one SharePoint item event into activity feed output; the attribute names
 * the connector base as its default implementation.
 */
using Microsoft.SharePoint;

namespace VelmeVel.ActivityFeed.Sharepoint
{
    [DefaultImplementation(typeof(ActivityFeedSharepointConnectorBase))]
    public interface IActivityFeedSharepointConnector
    {
        void OnItemEvent(SPItemEventProperties properties, SPEventReceiverType eventType);
    }
}
