/*
 * Turns a SharePoint item event into one activity feed update and hands it to the injected
 * IActivityFeedService. OnItemEvent gathers the content, the acting user's login, topics for the
 * list, web, site and user, and one user group per role assignment on the list, then publishes
 * them with the source label Sharepoint. Each piece comes from a virtual method so subclasses can
 * replace it.
 */
using System.Collections.Generic;
using Microsoft.SharePoint;

namespace VelmeVel.ActivityFeed.Sharepoint
{
    public class ActivityFeedSharepointConnectorBase : IActivityFeedSharepointConnector
    {
        readonly IActivityFeedService activityFeedService;

        public ActivityFeedSharepointConnectorBase(IActivityFeedService activityFeedService)
        {
            this.activityFeedService = activityFeedService;
        }

        public void OnItemEvent(SPItemEventProperties properties, SPEventReceiverType eventType)
        {
            activityFeedService.PublishUpdate(
                GetUpdateContent(properties, eventType),
                GetUserName(properties),
                "Sharepoint",
                GetTopics(properties),
                false,
                GetUserGroups(properties));
        }

        protected virtual string GetUserName(SPItemEventProperties properties)
        {
            return properties.UserLoginName;
        }

        /// <summary>
        /// Builds one group per role assignment on the list, named from the assigned member's
        /// login; a list with no role assignments yields an empty sequence.
        /// </summary>
        protected virtual IEnumerable<UserGroup> GetUserGroups(SPItemEventProperties properties)
        {
            var list = new List<UserGroup>();
            foreach (SPRoleAssignment role in properties.List.RoleAssignments)
            {
                list.Add(UserGroup.FromRole(role.Member.LoginName));
            }
            return list;
        }

        protected virtual IEnumerable<Topic> GetTopics(SPItemEventProperties properties)
        {
            // Returns four topics in a fixed order: the list, the web, the site collection, then
            // the user whose id is CurrentUserId, looked up in the web's AllUsers.
            return new[] { 
                properties.List.AsTopic(),
                properties.Web.AsTopic(),
                properties.Web.Site.AsTopic(),
                properties.Web.AllUsers.GetByID(properties.CurrentUserId).AsTopic()           
            };
        }

        protected virtual UpdateContent GetUpdateContent(SPItemEventProperties properties, SPEventReceiverType eventType)
        {
            return new SpListItemContent
            {
                Title = properties.ListItem.DisplayName,
                Url = properties.ListItem.Url,
                EventType = eventType,
                ListTemplate = properties.List.BaseTemplate
            };
        }

    }
}
