/*
 * Activity feed content for one list item event: display name, URL, event kind and the list's base
 * template.
 */
using Microsoft.SharePoint;

namespace VelmeVel.ActivityFeed.Sharepoint
{
    public class SpListItemContent : UpdateContent
    {
        public string Title { get; set; }
        public string Url { get; set; }

        public SPEventReceiverType EventType { get; set; }
        public SPListTemplateType ListTemplate { get; set; }
    }
}
