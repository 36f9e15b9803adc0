using System.Net.NetworkInformation;

namespace DraneRia.Tests;

/// <summary>
/// Mono closes its netlink socket when the last NetworkAvailabilityChanged handler is removed (as
/// AppServices.Dispose does at the program's exit), and the sockets the same process opens next then
/// stall or fail. The tests build and dispose AppServices many times in one process, so one handler
/// stays subscribed for the whole run.
/// </summary>
internal static class MonoNetworkChangeHold
{
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Initialize() => NetworkChange.NetworkAvailabilityChanged += delegate { };
}
