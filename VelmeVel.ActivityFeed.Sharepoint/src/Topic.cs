/*
 * Holds a topic's key, set once at construction and read-only after.
 */
namespace VelmeVel.ActivityFeed
{
    public class Topic
    {
        public Topic(string key)
        {
            Key = key;
        }

        public string Key { get; private set; }
    }
}
