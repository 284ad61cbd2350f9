/*
 * Declares CrxRoleGuess, whose first value Unknown is its default, integrity levels ordered from
 * Untrusted to System, and an internal enum of drop-filter outcomes.
 */
using System.Management;
using System.Security.Principal;
using System.Windows;
using AppDashboard.Models;
using static AppDashboard.Services.Platform.Win32Native;

namespace AppDashboard.Services.Platform;

public enum CrxRoleGuess
{
    Unknown,

    NotCrx,

    Workstation,

    Host,
}

public enum IntegrityLevel { Unknown, Untrusted, Low, Medium, High, System }

internal enum DropFilterOutcome { NotElevated, NoWindowHandle, Allowed, PartlyAllowed }
