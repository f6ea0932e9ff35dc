namespace Xsa.InstConfiguration
{
    /// <summary>
    /// Describes an item whose name collided with another in a configuration.
    /// </summary>
    public struct CollisionInfo
    {
        /// <summary> Name of the configuration holding the item. </summary>
        public string ConfigName;

        /// <summary> Name of the item that collided. </summary>
        public string ItemName;

        /// <summary> True when a collision was detected. </summary>
        public bool Collided;

        /// <summary>
        /// Create collision information for the indicated configuration and item.
        /// </summary>
        /// <param name="configName">Name of the configuration.</param>
        /// <param name="itemName">Name of the item.</param>
        public CollisionInfo(string configName, string itemName)
        {
            ConfigName = configName;
            ItemName = itemName;
            // Only this constructor sets the flag. A default CollisionInfo has Collided false and
            // null names, so a default value means no collision was found.
            Collided = true;
        }
    }
}
