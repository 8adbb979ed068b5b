/*
 * Tests AutoUpdatePolicy.Decide, which turns an update check result into whether and how an
 * updater is started. Every case uses the fixed Now, a temp install root holding a file named
 * UpdaterFileName, and a temp state root. State writes update-attempts.json there in the shape the
 * updater writes it. The Decide helper passes a trust callback with a fixed answer and lets each
 * case change the product, the install root or the directory where the updater is looked for.
 */
using System.Text.Json;

namespace Lanlemex.Membership.Tests;

public sealed class AutoUpdatePolicyTests : IDisposable
{
    /// <summary>
    /// A fixed clock lets the retryAfter cases sit one hour either side of it.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);
    private readonly string installRoot = Directory.CreateTempSubdirectory("lm-root-").FullName;
    private readonly string stateRoot = Directory.CreateTempSubdirectory("lm-state-").FullName;

    public AutoUpdatePolicyTests() => File.WriteAllText(Path.Combine(installRoot, AutoUpdatePolicy.UpdaterFileName), "updater");

    public void Dispose()
    {
        Directory.Delete(installRoot, true);
        Directory.Delete(stateRoot, true);
    }

    private static UpdateCheckResult Available(string latest = "2.0.0") =>
        new(UpdateCheckResult.StatusUpdateAvailable, "", "1.0.0", latest);

    // The state file as the updater writes it.
    private void State(string product, string version, object failures, DateTimeOffset? retryAfter = null, string readyVersion = "")
    {
        Directory.CreateDirectory(Path.Combine(stateRoot, product));
        // Property names match the updater's JSON keys. Because failures is an object, a case can
        // store it as a string.
        File.WriteAllText(Path.Combine(stateRoot, product, "update-attempts.json"), JsonSerializer.Serialize(new
        {
            version, failures, retryAfter = retryAfter?.ToString("o") ?? "", readyVersion, patchFailedVersion = "", lastSignedAt = "",
        }));
    }

    private UpdateCheckResult Decide(UpdateCheckResult result, string product = "demo", bool trusted = true, string? root = null, string? updaterDirectory = null) =>
        AutoUpdatePolicy.Decide(result, product, root ?? installRoot, Now, stateRoot, _ => trusted, updaterDirectory ?? installRoot);

    [Fact]
    public void Updates_are_handed_to_a_trusted_updater_inside_the_install_root()
    {
        var decided = Decide(Available());
        Assert.Equal(UpdateCheckResult.AutoUpdateAuto, decided.AutoUpdate);
        Assert.Equal(Path.Combine(installRoot, AutoUpdatePolicy.UpdaterFileName), decided.UpdaterPath);
    }

    [Fact]
    public void No_updater_is_started_without_cause_or_trust()
    {
        // A null install root means no updater is started.
        Assert.Equal(UpdateCheckResult.AutoUpdateNone, AutoUpdatePolicy.Decide(Available(), "demo", null, Now, stateRoot, _ => true, installRoot).AutoUpdate);
        // The with expression changes only Status, so an up-to-date result leads to no updater.
        Assert.Equal(UpdateCheckResult.AutoUpdateNone, Decide(Available() with { Status = UpdateCheckResult.StatusUpToDate }).AutoUpdate);
        Assert.Equal(UpdateCheckResult.AutoUpdateNone, Decide(Available(), trusted: false).AutoUpdate);
        var elsewhere = Directory.CreateTempSubdirectory("lm-other-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(elsewhere, AutoUpdatePolicy.UpdaterFileName), "updater");
            // An updater present outside the install root is not used, even when the trust
            // callback approves it.
            Assert.Equal(UpdateCheckResult.AutoUpdateNone, Decide(Available(), updaterDirectory: elsewhere).AutoUpdate);
            // An install root whose updater directory does not exist also gives no updater.
            Assert.Equal(UpdateCheckResult.AutoUpdateNone, Decide(Available(), root: elsewhere, updaterDirectory: Path.Combine(elsewhere, "missing")).AutoUpdate);
        }
        finally { Directory.Delete(elsewhere, true); }
    }

    [Fact]
    public void Failure_and_retry_records_pause_or_end_attempts_for_their_version()
    {
        State("demo", "2.0.0", failures: 2);
        var givenUp = Decide(Available());
        // Two failures recorded for the offered version end attempts with TextGiveUp, yet
        // UpdaterPath is still filled in.
        Assert.Equal((UpdateCheckResult.AutoUpdateNone, AutoUpdatePolicy.TextGiveUp), (givenUp.AutoUpdate, givenUp.AutoUpdateMessage));
        Assert.NotNull(givenUp.UpdaterPath);
        // A record for another version does not hold back this one.
        Assert.Equal(UpdateCheckResult.AutoUpdateAuto, Decide(Available("2.1.0")).AutoUpdate);
        // A failures field that is not a number counts as no failures.
        State("demo", "2.0.0", failures: "2");
        Assert.Equal(UpdateCheckResult.AutoUpdateAuto, Decide(Available()).AutoUpdate);

        // A retryAfter in the future pauses attempts with no message; one in the past lets them
        // run again.
        State("demo", "2.0.0", failures: 1, retryAfter: Now.AddHours(1));
        var paused = Decide(Available());
        Assert.Equal((UpdateCheckResult.AutoUpdateNone, null), (paused.AutoUpdate, paused.AutoUpdateMessage));
        State("demo", "2.0.0", failures: 1, retryAfter: Now.AddHours(-1));
        Assert.Equal(UpdateCheckResult.AutoUpdateAuto, Decide(Available()).AutoUpdate);
    }

    [Fact]
    public void Repairs_and_assisted_products()
    {
        // A tampered integrity status asks for a repair even though the version is up to date.
        var tampered = new UpdateCheckResult(UpdateCheckResult.StatusUpToDate, "", "1.0.0", Integrity: UpdateCheckResult.IntegrityTampered);
        Assert.Equal(UpdateCheckResult.AutoUpdateRepair, Decide(tampered).AutoUpdate);
        // Two failures for the installed version 1.0.0 turn the repair into the repair give-up
        // message.
        State("demo", "1.0.0", failures: 2);
        Assert.Equal(AutoUpdatePolicy.TextRepairGiveUp, Decide(tampered).AutoUpdateMessage);

        // This product name gets Assist. Once a ready record exists for the offered version, the
        // same product gets Auto.
        Assert.Equal(UpdateCheckResult.AutoUpdateAssist, Decide(Available(), product: "codex").AutoUpdate);
        State("codex", "2.0.0", failures: 0, readyVersion: "2.0.0");
        Assert.Equal(UpdateCheckResult.AutoUpdateAuto, Decide(Available(), product: "codex").AutoUpdate);
    }
}
