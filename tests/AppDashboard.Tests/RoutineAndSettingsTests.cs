/*
 * Tests routine scheduling and two editors: RoutineScheduler.Sync writes a .cmd script and an .xml
 * task per routine under the roaming routines folder, SettingsViewModel.ApplyTo cleans values on
 * their way into GlobalSettings, and RoutineEditorViewModel validates before handing back an
 * edited copy.
 */
using AppDashboard.Models;
using AppDashboard.Services;
using AppDashboard.Services.Routines;
using AppDashboard.ViewModels;

namespace AppDashboard.Tests;

public class RoutineAndSettingsTests
{
    [Fact]
    public void Sync_writes_the_script_and_task_then_fails_without_schtasks()
    {
        // Time 7:5 and days in mixed case and order are expected as T07:05:00 and Monday before
        // Wednesday.
        var routine = new Routine
        {
            Name = "Nightly spooler", Time = "7:5", Days = new() { "wed", "MON" },
            Actions = new() { new RoutineAction { Type = RoutineActionType.RestartService, ServiceName = "Spooler" } },
        };

        // Failed is expected because schtasks cannot run here, yet both files are already written.
        Assert.Equal(RoutineSyncResult.Failed, RoutineScheduler.Sync(new[] { routine }));

        var dir = Path.Combine(AppPaths.Roaming, "routines");
        var script = File.ReadAllText(Path.Combine(dir, routine.Id + ".cmd"));
        // Net stop with /y answers the prompt to stop dependent services, and net start follows.
        Assert.Contains("net stop \"Spooler\" /y\r\nnet start \"Spooler\"\r\n", script);
        var xml = File.ReadAllText(Path.Combine(dir, routine.Id + ".xml"));
        Assert.Contains("<DaysOfWeek><Monday/><Wednesday/></DaysOfWeek>", xml);
        Assert.Contains("T07:05:00", xml);
        Assert.Contains("<RunLevel>HighestAvailable</RunLevel>", xml);
        // The elevated task must not run the copy that any process of this user can rewrite.
        Assert.DoesNotContain(Path.Combine(dir, routine.Id + ".cmd"), xml);

        // Failed saves no state, so a set with nothing enabled has no earlier task to remove.
        var off = new Routine { Enabled = false, Actions = routine.Actions };
        var empty = new Routine();
        Assert.Equal(RoutineSyncResult.NoChange, RoutineScheduler.Sync(new[] { off, empty }));
    }

    [Fact]
    public void ApplyTo_clamps_the_port_and_drops_blank_and_duplicate_services()
    {
        // The blank source entry is dropped on load; AddService takes the first available service
        // not yet listed, ignoring case, so spooler rules out Spooler and W32Time is added.
        var source = new GlobalSettings { MonitoredServices = new() { "spooler", "  " } };
        var vm = new SettingsViewModel(source, new[] { "Spooler", "W32Time" });
        vm.AddServiceCommand.Execute(null); // the first service not yet listed
        vm.AddServiceCommand.Execute(null); // none left: an empty row
        vm.MonitoredServices.Add(new ServiceRowViewModel(" SPOOLER "));
        Assert.Equal(new[] { "spooler", "W32Time", "", " SPOOLER " }, vm.MonitoredServices.Select(r => r.Name));

        var target = new GlobalSettings();
        vm.WebPortalPort = 80;
        // The port is clamped to 1024 through 65535, and blank rows and the trimmed,
        // case-insensitive duplicate of spooler are dropped, keeping the first spelling.
        vm.ApplyTo(target);
        Assert.Equal(1024, target.WebPortalPort);
        Assert.Equal(new[] { "spooler", "W32Time" }, target.MonitoredServices);

        vm.WebPortalPort = 70000;
        vm.ApplyTo(target);
        Assert.Equal(65535, target.WebPortalPort);
    }

    [Fact]
    public void Editor_refuses_incomplete_routines_and_saves_a_copy_with_the_same_id()
    {
        var original = new Routine { Name = "Old", Days = new() { "sun" } };
        var editor = new RoutineEditorViewModel(original, new[] { "Spooler" }, isNew: false);
        var closed = new List<bool>();
        editor.RequestClose += closed.Add;

        // Save reports one problem at a time: a blank name, a time that is not hours:minutes
        // within 0-23 and 0-59, then no actions, and none of them closes the editor.
        editor.Name = " ";
        editor.SaveCommand.Execute(null);
        Assert.Contains("name", editor.Error);

        editor.Name = " Weekly ";
        foreach (var bad in new[] { "7", "24:00", "7:60", "-1:30" })
        {
            editor.Time = bad;
            editor.SaveCommand.Execute(null);
            Assert.Contains("hours:minutes", editor.Error);
        }

        editor.Time = "7:5";
        editor.SaveCommand.Execute(null);
        Assert.Contains("action", editor.Error);
        Assert.Empty(closed);

        // The first new action keeps its default type, so its service name is dropped; the second
        // becomes RestartService and is moved above it.
        editor.AddActionCommand.Execute(null);
        editor.AddActionCommand.Execute(null);
        editor.Actions[0].ServiceName = "Spooler"; // kept only on RestartService
        editor.Actions[1].Type = RoutineActionType.RestartService;
        editor.Actions[1].ServiceName = " Spooler ";
        editor.MoveUpCommand.Execute(editor.Actions[1]);
        editor.MoveUpCommand.Execute(editor.Actions[0]); // already first
        editor.Days[0].Selected = true;
        editor.SaveCommand.Execute(null);

        // A save closes with true; Result is a new Routine with the original's Id, a trimmed name,
        // a padded time and days ordered from Monday, while the original is untouched.
        Assert.Equal(new[] { true }, closed);
        var r = editor.Result!;
        Assert.NotSame(original, r);
        Assert.Equal((original.Id, "Weekly", "7:05"), (r.Id, r.Name, r.Time));
        Assert.Equal(new[] { "MON", "SUN" }, r.Days);
        Assert.Equal(new[] { "RestartService:Spooler", "RestartComputer:" }, r.Actions.Select(a => a.Type + ":" + a.ServiceName));
        Assert.Equal(("Old", "2:00"), (original.Name, original.Time));
        Assert.Equal("At 7:05 on Mon, Sun: Restart a service (Spooler), Restart the computer", new RoutineRowViewModel(r).Summary);

        // Cancel closes with false and leaves Result null.
        var cancelled = new RoutineEditorViewModel(original, Array.Empty<string>(), isNew: false);
        cancelled.RequestClose += closed.Add;
        cancelled.CancelCommand.Execute(null);
        Assert.Equal(new[] { true, false }, closed);
        Assert.Null(cancelled.Result);
    }
}
