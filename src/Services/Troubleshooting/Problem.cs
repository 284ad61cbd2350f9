namespace AppDashboard.Services.Troubleshooting;

/// <summary>
/// One detected problem within a troubleshooter: a short title, plain detail, a
/// severity, and a lazy preview of the safe fix.
/// </summary>
public sealed record Problem(string Title, string Detail, ProblemSeverity Severity, Func<FixPlan> PlanFix);
