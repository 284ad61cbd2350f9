/*
 * Three alert severities, declared in order: Info, Warning, Critical.
 */
namespace AppDashboard.Services.Alerts;

public enum AlertLevel { Info, Warning, Critical }
