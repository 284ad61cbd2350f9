/*
 * Drives the elevated-launch pieces from a test process that runs without administrator rights
 * and, as the last test asserts, cannot read scheduled tasks. The tests cover task names built
 * from app ids and parsed back, the runner's checks on register and remove descriptors, and the
 * elevated entry point refusing to act. They also cover checking and running an app's scheduled
 * task. Register lets a test give a task name that belongs to a different app id from the one the
 * descriptor carries, and that is the runner's first refusal.
 */
using System.Text;
using System.Text.Json;
using AppDashboard.Models;
using AppDashboard.Services;
using AppDashboard.Services.ElevatedLaunch;
using AppDashboard.Services.Troubleshooting;

namespace AppDashboard.Tests;

public class ElevatedLaunchTests
{
    /// <summary>
    /// Every argument except the app id and the task name is fixed, so each test changes only which
    /// app the task belongs to.
    /// </summary>
    private static FixDescriptor Register(string appId, string taskName) => new()
    {
        Kind = FixKind.ElevatedLaunchRegisterTask,
        ElevatedLaunch = new ElevatedLaunchFixArgs
        {
            AppId = appId, TaskName = taskName, DisplayName = "Pharmacy",
            ExecutablePath = @"\\server\apps\rx.exe", UserAccount = @"CLINIC\front",
        },
    };

    [Fact]
    public void Task_names_round_trip_an_apps_id_and_refuse_an_unsafe_one()
    {
        var app = new ManagedApp { Name = "Pharmacy" };
        // The name starts with the shared prefix, and AppIdOf gives back the app's id from it.
        var name = ElevatedLaunchTask.TaskNameFor(app);
        Assert.StartsWith(AppPaths.ElevatedTaskPrefix, name);
        Assert.Equal(app.Id, ElevatedLaunchTask.AppIdOf(name!));

        // An id with path characters gets no task name. A name with a space after the prefix, or
        // one without the prefix, gives no id.
        Assert.Null(ElevatedLaunchTask.TaskNameFor(new ManagedApp { Id = @"..\x" }));
        Assert.Null(ElevatedLaunchTask.AppIdOf(AppPaths.ElevatedTaskPrefix + "a b"));
        Assert.Null(ElevatedLaunchTask.AppIdOf("Clinic Concierge Routine - abc"));
    }

    [Fact]
    public async Task The_runner_refuses_another_apps_task_and_previews_a_removal()
    {
        // The task name is built for "other1" but the descriptor carries "abc123", so the runner
        // refuses.
        var refused = await FixRunner.ApplyAsync(Register("abc123", ElevatedLaunchTask.TaskNameFor("other1")));
        Assert.False(refused.Success);
        Assert.Contains("not this application's", refused.Message);

        var noProgram = Register("abc123", ElevatedLaunchTask.TaskNameFor("abc123"));
        // A program path of only whitespace is refused with its own message.
        noProgram.ElevatedLaunch!.ExecutablePath = " ";
        Assert.Contains("missing the program", (await FixRunner.ApplyAsync(noProgram)).Message);

        // A removal carries only the app id and task name; as a preview it runs here, unelevated.
        var remove = new FixDescriptor
        {
            Kind = FixKind.ElevatedLaunchRemoveTask,
            DryRun = true,
            ElevatedLaunch = new ElevatedLaunchFixArgs { AppId = "abc123", TaskName = ElevatedLaunchTask.TaskNameFor("abc123") },
        };
        // A dry-run removal succeeds here without elevation, and its message names the task.
        var preview = await FixRunner.ApplyAsync(remove);
        Assert.True(preview.Success, preview.Message);
        Assert.Contains(ElevatedLaunchTask.TaskNameFor("abc123"), preview.Message);
    }

    [Fact]
    public void The_elevated_side_run_unelevated_writes_a_refusal_and_returns_1()
    {
        // The result path must sit directly in FixDir and end in .result.json, as FixRulesTests
        // checks, so the folder is created first.
        Directory.CreateDirectory(FixRunner.FixDir);
        var resultPath = Path.Combine(FixRunner.FixDir, "result-" + Guid.NewGuid().ToString("n") + ".result.json");
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(Register("abc123", ElevatedLaunchTask.TaskNameFor("abc123")))));

        // Run without elevation, the entry point decodes the base64 JSON payload, writes a failed
        // result that mentions administrator rights, and returns 1.
        Assert.Equal(1, FixRunner.RunFromDescriptor(payload, resultPath));
        var result = JsonSerializer.Deserialize<FixResult>(File.ReadAllText(resultPath))!;
        Assert.False(result.Success);
        Assert.Contains("administrator rights", result.Message);
    }

    [Fact]
    public void Without_Task_Scheduler_the_task_is_unreadable_and_the_app_does_not_start()
    {
        var app = new ManagedApp { Name = "Pharmacy", LaunchTarget = @"C:\Rx\rx.exe", NeedsAdmin = true };
        // When the scheduler cannot be read, the state is Unreadable rather than Missing, and the
        // list of registered tasks is empty.
        var check = ElevatedLaunchTask.Check(app);
        Assert.Equal(ElevatedTaskState.Unreadable, check.State);
        Assert.Empty(ElevatedLaunchTask.ListRegistered());

        var attempt = ElevatedLaunchTask.Run(app);
        Assert.False(attempt.Started);
        Assert.Contains("did not start the scheduled task", attempt.Failure);

        // An id with a slash cannot form a task name, so Check reports Missing and Run starts
        // nothing.
        var unsafeApp = new ManagedApp { Id = "a/b", LaunchTarget = @"C:\Rx\rx.exe" };
        Assert.Equal(ElevatedTaskState.Missing, ElevatedLaunchTask.Check(unsafeApp).State);
        Assert.False(ElevatedLaunchTask.Run(unsafeApp).Started);
    }
}
