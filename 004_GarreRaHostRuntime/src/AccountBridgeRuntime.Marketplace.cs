using GarreRa.HostRuntime.Account;

namespace GarreRa.HostRuntime;

public sealed partial class AccountBridgeRuntime
{
    /// <summary>
    /// The account host through which the marketplace speaks for the signed-in trader; null on a
    /// device-only root.
    /// </summary>
    internal FenlariaAccountBridgeHost? AccountHost => _host;
}
