namespace VelmeVel.ActivityFeed
{
    /// <summary>
    /// A group of readers that an update is visible to.
    /// </summary>
    public class UserGroup
    {
        public string Name { get; private set; }

        /// <summary>
        /// The group of a role member, named by its login.
        /// </summary>
        public static UserGroup FromRole(string loginName)
        {
            return new UserGroup { Name = loginName };
        }
    }
}
