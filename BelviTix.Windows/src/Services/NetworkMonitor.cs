/*
 * Reports whether any network connection is available, not whether a server answers.
 */
using System.Net.NetworkInformation;

namespace BelviTix.Windows.Services;

public static class NetworkMonitor
{
    public static bool IsOnline => NetworkInterface.GetIsNetworkAvailable();
}
