/*
 * Tests how MachineFacts guesses the Crx role from the H: drive and a local engine service, and
 * how DatabaseEngineNames matches an engine name against installed services.
 */
using AppDashboard.Services.Platform;

namespace AppDashboard.Tests;

public class PlatformRulesTests
{
    /// <summary>
    /// Varies only the drives and services: an H: drive of the given type, or just a fixed C: when
    /// h is null, plus the engine service when engine is set.
    /// </summary>
    private static MachineFacts Facts(DriveType? h, bool engine) => new(
        "RX1", false, null, false, "", "", null,
        h is { } kind ? [new DriveFact(@"H:\", kind, true, "")] : [new DriveFact(@"C:\", DriveType.Fixed, true, "")],
        [], engine ? [new ServiceFact("psqlWGE", "Actian PSQL Workgroup Engine", "Running", "Auto")] : [], []);

    [Fact]
    public void Crx_role_follows_the_H_drive_and_the_local_engine()
    {
        // Expected table: neither clue gives NotCrx, one clue alone gives Unknown, a network H:
        // with the engine gives Workstation and a fixed H: with it gives Host.
        Assert.Equal(CrxRoleGuess.NotCrx, Facts(null, engine: false).CrxRole);
        Assert.Equal(CrxRoleGuess.Unknown, Facts(null, engine: true).CrxRole);
        Assert.Equal(CrxRoleGuess.Workstation, Facts(DriveType.Network, engine: true).CrxRole);
        Assert.Equal(CrxRoleGuess.Host, Facts(DriveType.Fixed, engine: true).CrxRole);
        Assert.Equal(CrxRoleGuess.Unknown, Facts(DriveType.Fixed, engine: false).CrxRole);
    }

    [Fact]
    public void Engine_substitute_and_engine_elsewhere()
    {
        (string, string) engine = ("psqlWGE", "Actian PSQL Workgroup Engine");
        (string, string) spooler = ("Spooler", "Print Spooler");
        (string, string) relay = ("psqlRelay", "PSQL Relay");

        // Expected: the single engine-like service is picked from the list, while a blank name, a
        // name that is not an engine, or two engine-like services give null.
        Assert.Equal(engine, DatabaseEngineNames.PickSubstitute("Pervasive PSQL", [spooler, relay, engine]));
        Assert.Null(DatabaseEngineNames.PickSubstitute(" ", [engine]));
        Assert.Null(DatabaseEngineNames.PickSubstitute("Spooler", [engine]));
        Assert.Null(DatabaseEngineNames.PickSubstitute("Pervasive PSQL", [engine, ("Btrieve", "Btrieve Engine")]));

        // Elsewhere is expected only for a Workstation whose services include no engine.
        Assert.True(DatabaseEngineNames.LooksLikeTheEngineRunsElsewhere("Pervasive PSQL", [spooler, relay], CrxRoleGuess.Workstation));
        Assert.False(DatabaseEngineNames.LooksLikeTheEngineRunsElsewhere("Pervasive PSQL", [engine], CrxRoleGuess.Workstation));
        Assert.False(DatabaseEngineNames.LooksLikeTheEngineRunsElsewhere("Pervasive PSQL", [spooler], CrxRoleGuess.Host));
    }
}
