// Stand-in for the Plugin.Connectivity package (not served here): only the members ObvaFen calls.
// Whether the phone is online is set by whoever drives the device.
namespace Plugin.Connectivity
{
    using Plugin.Connectivity.Abstractions;

    public static class CrossConnectivity
    {
        public static IConnectivity Current { get; } = new DeviceConnectivity();

        sealed class DeviceConnectivity : IConnectivity
        {
            volatile bool isConnected = true;

            public bool IsConnected
            {
                get => isConnected;
                set => isConnected = value;
            }
        }
    }
}

namespace Plugin.Connectivity.Abstractions
{
    public interface IConnectivity
    {
        /// <summary>True (the default) while the phone is online; the driver sets it.</summary>
        bool IsConnected { get; set; }
    }
}
