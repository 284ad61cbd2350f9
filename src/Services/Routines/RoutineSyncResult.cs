/*
 * Outcome of syncing routines: no change, synced, or failed.
 */
namespace AppDashboard.Services.Routines;

public enum RoutineSyncResult { NoChange, Synced, Failed }
