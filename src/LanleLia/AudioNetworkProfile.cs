/*
 * Reports the adapter of the current internet connection and whether it costs nothing extra, or
 * null when no connection has full internet access.
 */
using Windows.Networking.Connectivity;

namespace LanleLia;

// The Windows internet connection profile that an audio download was approved on.
internal sealed record AudioNetworkProfile(Guid Adapter, bool Unmetered)
{
    internal static AudioNetworkProfile? Current()
    {
        var profile = NetworkInformation.GetInternetConnectionProfile();
        if (profile is null || profile.GetNetworkConnectivityLevel() != NetworkConnectivityLevel.InternetAccess) return null;
        var cost = profile.GetConnectionCost();
        // Unmetered holds only when the cost type is unrestricted and the connection is neither
        // roaming nor over its data limit.
        return new(profile.NetworkAdapter.NetworkAdapterId, cost.NetworkCostType == NetworkCostType.Unrestricted && !cost.Roaming && !cost.OverDataLimit);
    }
}
