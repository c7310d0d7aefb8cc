/*
 * Builds one Update document from PublishUpdate's arguments and passes it to the session given to
 * the constructor. Topics and groups are copied into new lists as they enumerate at that call.
 */
using System.Collections.Generic;
using System.Linq;
using Raven.Client;

namespace VelmeVel.ActivityFeed
{
    /// <summary>
    /// Stores each published update in the document session; the caller saves the session.
    /// </summary>
    public class ActivityFeedService : IActivityFeedService
    {
        readonly IDocumentSession documentSession;

        public ActivityFeedService(IDocumentSession documentSession)
        {
            this.documentSession = documentSession;
        }

        public void PublishUpdate(UpdateContent content, string userName, string application,
            IEnumerable<Topic> topics, bool isPublic, IEnumerable<UserGroup> userGroups)
        {
            // A null topics or userGroups makes ToList throw, so nothing is stored.
            documentSession.Store(new Update
            {
                Content = content,
                UserName = userName,
                Application = application,
                Topics = topics.ToList(),
                IsPublic = isPublic,
                UserGroups = userGroups.ToList()
            });
        }
    }
}
