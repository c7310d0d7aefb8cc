namespace VelmeVel.ActivityFeed
{
    /// <summary>
    /// What an update says; each application supplies its own kind.
    /// </summary>
    public abstract class UpdateContent
    {
    }
}
