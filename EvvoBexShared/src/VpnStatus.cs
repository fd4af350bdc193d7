/*
 * VPN connection states; Disconnected is zero, so it is the default value.
 */
namespace EvvoBex.Shared;

public enum VpnStatus
{
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
    Error
}
