/*
 * The states an elevated-launch task can be in: Missing, Ok, Mismatch or Unreadable.
 */
using System.Security.Principal;
using AppDashboard.Services.Platform;
using AppDashboard.ViewModels;

namespace AppDashboard.Services.ElevatedLaunch;

public enum ElevatedTaskState
{
    Missing,
    Ok,
    Mismatch,
    Unreadable,
}
