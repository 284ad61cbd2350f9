/*
 * Contract for loading and saving the dashboard configuration at a known path.
 */
using AppDashboard.Models;

namespace AppDashboard.Services;

public interface IConfigStore
{
    string ConfigPath { get; }
    DashboardConfig Load();
    void Save(DashboardConfig config);
}
