/*
 * Declares the one operation for publishing an update with its topics, visibility and reader
 * groups.
 */
using System.Collections.Generic;

namespace VelmeVel.ActivityFeed
{
    public interface IActivityFeedService
    {
        void PublishUpdate(UpdateContent content, string userName, string application,
            IEnumerable<Topic> topics, bool isPublic, IEnumerable<UserGroup> userGroups);
    }
}
