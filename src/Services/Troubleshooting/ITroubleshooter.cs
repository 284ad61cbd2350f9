/*
 * Contract for a troubleshooter that identifies itself, says whether it applies to the given
 * machine facts, and asynchronously returns a list of problems; it also declares the problem
 * severities Advisory, Blocking and Reference.
 */
using System.Threading;

namespace AppDashboard.Services.Troubleshooting;

public interface ITroubleshooter
{
    string Id { get; }
    string Title { get; }
    string Blurb { get; }

    bool AppliesTo(AppDashboard.Services.Platform.MachineFacts facts);

    string NothingFound { get; }

    System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<Problem>> DiagnoseAsync(CancellationToken ct = default);
}

public enum ProblemSeverity
{
    Advisory,

    Blocking,

    Reference,
}
