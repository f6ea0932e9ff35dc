using Keysight.SA.InstConfInterfaces;

namespace Xsa.InstConfiguration
{
    /// <summary> Settings handed out through IxSAConfiguration.Settings. </summary>
    internal class ConfigSettings : IxSAConfigSettings
    {
    }
}
