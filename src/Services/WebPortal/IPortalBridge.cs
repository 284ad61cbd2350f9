/*
 * Lets the web portal read dashboard state, act on an app by its id, and turn maintenance on or
 * off.
 */
using System.Text.Json;
using AppDashboard.Models;

namespace AppDashboard.Services.WebPortal;

public interface IPortalBridge
{
    PortalStateDto GetPortalState();

    bool PortalAppAction(string id, string action);

    void PortalSetMaintenance(bool on);
}
