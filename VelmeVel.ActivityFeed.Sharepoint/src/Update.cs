using System.Collections.Generic;

namespace VelmeVel.ActivityFeed
{
    /// <summary>
    /// The document saved for each update in the feed.
    /// </summary>
    public class Update
    {
        public UpdateContent Content { get; set; }
        public string UserName { get; set; }
        public string Application { get; set; }
        public IList<Topic> Topics { get; set; }
        public bool IsPublic { get; set; }
        public IList<UserGroup> UserGroups { get; set; }
    }
}
