/*
 * Defines a network reachability probe and enums for policy effects, spooler and printer states,
 * and printer connection kinds.
 */
using System.Threading;
using System.Threading.Tasks;

namespace AppDashboard.Services.Printers;

public interface INetProbe
{
    /// <summary>
    /// Returns, as a bool, whether the host and port can be reached within timeoutMs milliseconds;
    /// ct can cancel the check.
    /// </summary>
    Task<bool> CanReachAsync(string host, int port, int timeoutMs, CancellationToken ct);
}

public enum PolicyEffect
{
    Protected,

    Weakened,

    Blocking,

    Inert,

    Unstated,
}

public enum SpoolerState { Running, NotRunning, Disabled, Unknown }
public enum PrinterState { Ok, NotInstalled, Offline, Error, Unreachable, Unknown }
public enum PrinterConnectionKind { Local, TcpIp, UncHost, UncIp, DefaultOrUnspecified }
