using UI.Core.Conventions;

namespace UI.Core.Device
{
    /// <summary>The device the configurator works with.</summary>
    public class CurrentDevice
    {
        /// <summary>The status protocol features the device reported.</summary>
        public StatusProtocolFeatures StatusProtocolFeatures { get; set; }
    }
}
