/*
 * Exercises the app editor, the shortcut resolver and the profile catalog. The editor tests hook
 * RequestClose up to a list so that each close and its result are recorded. They then compare the
 * ManagedApp passed in against the edits: a refused Save leaves it untouched, a good Save writes
 * the edits back, Cancel writes nothing, and Delete closes with true. The catalog tests show how a
 * path picks a profile: every criterion a profile sets must hold, the first such profile wins, and
 * file names compare without case.
 */
using AppDashboard.Models;
using AppDashboard.Services;
using AppDashboard.Services.Profiles;
using AppDashboard.ViewModels;

namespace AppDashboard.Tests;

public class AppEditorTests
{
    /// <summary>
    /// Only the criteria passed in are set on the match. A null file name or product leaves that
    /// criterion unset, and Match does not test an unset criterion.
    /// </summary>
    private static AppProfile Profile(string name, string? fileName = null, string? product = null) =>
        new() { Name = name, Match = new AppProfileMatch { FileName = fileName, Product = product } };

    [Fact]
    public void Save_refuses_a_blank_name_then_writes_the_edits_and_closes()
    {
        var app = new ManagedApp { Name = "Old", LaunchTarget = "/nowhere/old.exe" };
        var catalog = new ProfileCatalog([Profile("Label Print", fileName: "RxLabelPrt.exe")]);
        var editor = new AppEditorViewModel(app, [], 15, isNew: true, catalog, new ServiceMonitor());
        var closed = new List<bool>();
        // RequestClose hands its bool straight to closed.Add, so the list holds each close result
        // in call order.
        editor.RequestClose += closed.Add;

        // Whitespace alone counts as a blank name. The editor keeps its own copy of the fields
        // until a Save succeeds, which is why app.Name is still "Old" after the refusal.
        editor.Name = "  ";
        editor.SaveCommand.Execute(null);
        Assert.NotNull(editor.Error);
        Assert.Empty(closed);
        Assert.Equal("Old", app.Name);

        // The launch target matches a profile by file name: the editor says which and fills the
        // blank process name.
        editor.Name = " Label Print ";
        // Setting the launch target runs the catalog match again. The process name comes from the
        // file name without its extension: "RxLabelPrt.exe" gives "RxLabelPrt".
        editor.LaunchTarget = "/nowhere/RxLabelPrt.exe";
        Assert.Contains("Label Print", editor.ProfileNote);
        Assert.Equal("RxLabelPrt", editor.WatchProcessName);

        // This adds a dependency row with no service picked, so that the saved app can be shown to
        // drop it.
        editor.AddDependencyCommand.Execute(null);
        editor.StopBehavior = StopBehavior.ForceTerminate;
        editor.SaveCommand.Execute(null);
        Assert.Null(editor.Error);
        Assert.Equal([true], closed);
        // The name was typed with spaces around it and is saved trimmed.
        Assert.Equal("Label Print", app.Name);
        Assert.Equal("/nowhere/RxLabelPrt.exe", app.LaunchTarget);
        Assert.Equal("RxLabelPrt", app.WatchProcessName);
        Assert.Equal(StopBehavior.ForceTerminate, app.StopBehavior);
        // A row with no service chosen is not saved.
        Assert.Empty(app.Dependencies);
        // A plain Save does not set DeleteRequested; in these tests only DeleteCommand does.
        Assert.False(editor.DeleteRequested);
    }

    [Fact]
    public void Cancel_changes_nothing_and_delete_closes_with_true()
    {
        var app = new ManagedApp { Name = "Keep", LaunchTarget = "/nowhere/keep.exe" };
        var catalog = new ProfileCatalog([]);
        var results = new List<bool>();

        // Two editors work on the same app. Cancel closes with false and writes nothing back;
        // Delete then closes with true, giving [false, true] in call order.
        var cancel = new AppEditorViewModel(app, [], 10, isNew: false, catalog, new ServiceMonitor());
        cancel.RequestClose += results.Add;
        cancel.Name = "Changed";
        cancel.CancelCommand.Execute(null);
        Assert.Equal("Keep", app.Name);

        var delete = new AppEditorViewModel(app, [], 10, isNew: false, catalog, new ServiceMonitor());
        delete.RequestClose += results.Add;
        delete.DeleteCommand.Execute(null);
        Assert.True(delete.DeleteRequested);
        Assert.Equal([false, true], results);
    }

    [Fact]
    public void ResolveLaunch_gives_back_a_plain_path_or_an_unreadable_shortcut_unchanged()
    {
        // For a plain program path, the path comes back unchanged and both other parts of the
        // tuple are null.
        Assert.Equal(("/nowhere/tool.exe", (string?)null, (string?)null), ShortcutResolver.ResolveLaunch("/nowhere/tool.exe"));

        // A random name in the temp folder keeps test runs apart. The file has a .lnk name but
        // plain text content, so it cannot be read as a shortcut.
        var lnk = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".lnk");
        File.WriteAllText(lnk, "not a shortcut");
        try
        {
            // ResolveLaunch falls back to the input path with null extras, while Resolve gives
            // null for the same file.
            Assert.Equal((lnk, (string?)null, (string?)null), ShortcutResolver.ResolveLaunch(lnk));
            Assert.Null(ShortcutResolver.Resolve(lnk));
        }
        finally { File.Delete(lnk); }
    }

    [Fact]
    public void Match_takes_the_first_profile_whose_set_criteria_all_hold()
    {
        // The program's own assembly carries version info with Product "AppDashboard".
        var dll = typeof(ProfileCatalog).Assembly.Location;
        // The order of the profiles shows first-match. Neither of the first two sets a criterion,
        // and neither matches. "Wrong product" fails on its product even though its file name
        // holds. "By product" comes before "By file name", so it wins.
        var catalog = new ProfileCatalog(
        [
            new AppProfile { Name = "No criterion", Match = new AppProfileMatch() },
            new AppProfile { Name = "No match object" },
            Profile("Wrong product", fileName: "AppDashboard.dll", product: "Imaging"),
            Profile("By product", product: "dashboard"),
            Profile("By file name", fileName: "AppDashboard.dll"),
            Profile("Tool", fileName: "TOOL.exe"),
        ]);

        // "dashboard" matches the product "AppDashboard", so a part of the product name in another
        // case is enough.
        Assert.Equal("By product", catalog.Match(dll)?.Name);
        // With no version info, only the file name can match, and it compares without case.
        Assert.Equal("Tool", catalog.Match("/nowhere/tool.exe")?.Name);
        // A path no profile lists and a blank path both give null rather than a profile.
        Assert.Null(catalog.Match("/nowhere/other.exe"));
        Assert.Null(catalog.Match(" "));
    }

    [Fact]
    public void With_no_feed_and_nothing_on_disk_the_shipped_seed_recognises_the_label_print_program()
    {
        // With nothing else to load, the catalog uses the profiles shipped with the program, and
        // the match carries the profile's troubleshooter id.
        var profile = new ProfileCatalog("").Match("/nowhere/RxLabelPrt.exe");
        Assert.Equal("Label Print", profile?.Name);
        Assert.Equal("crx-labelprint", profile?.Troubleshooter);
    }
}
