/*
 * Runs GameLaunchOrchestrator with a scripted launcher to show which failures are retried, how
 * many attempts each case takes and how many lines are written.
 */
using L4D2AntiCheat.Client.GameLaunch;
using L4D2AntiCheat.Client.GameLaunch.Contracts;
using L4D2AntiCheat.Client.GameLaunch.Enums;
using L4D2AntiCheat.Client.GameLaunch.Results;
using L4D2AntiCheat.Client.Localization;

namespace L4D2AntiCheat.Client.Tests.GameLaunch;

public sealed class GameLaunchOrchestratorTests
{
    private sealed class ScriptedLauncher(params GameLaunchFailureReason?[] script) : IGameLauncher
    {
        public int Attempts;

        /// <summary>
        /// The index stops at the last entry, so 'then' answers every attempt after the first.
        /// </summary>
        public GameLaunchResult Launch(string connectAddress)
            => script[Math.Min(Attempts++, script.Length - 1)] is { } reason ? GameLaunchResult.Failed(reason) : GameLaunchResult.Launched(42, "l4d2.exe");
    }

    /// <summary>
    /// No failure launches at once, and a running Steam is retried once and then succeeds. A game
    /// that stays running gives three attempts and RetryLimitExceeded, while a parent process
    /// mismatch is not retried.
    /// </summary>
    [Theory]
    [InlineData(null, null, 1, null)]
    [InlineData(GameLaunchFailureReason.SteamAlreadyRunning, null, 2, null)]
    [InlineData(GameLaunchFailureReason.L4D2AlreadyRunning, GameLaunchFailureReason.L4D2AlreadyRunning, 3, GameLaunchFailureReason.RetryLimitExceeded)]
    [InlineData(GameLaunchFailureReason.ParentProcessMismatch, null, 1, GameLaunchFailureReason.ParentProcessMismatch)]
    public void LaunchOrRetry_RetriesOnlyWhileSteamOrTheGameIsOpen(GameLaunchFailureReason? first, GameLaunchFailureReason? then,
        int attempts, GameLaunchFailureReason? expected)
    {
        var launcher = new ScriptedLauncher(first, then);
        var output = new StringWriter();

        var result = new GameLaunchOrchestrator(launcher, new Translator(), output, TimeSpan.Zero).LaunchOrRetry("localhost:27015");

        Assert.Equal((expected is null, expected, attempts), (result.Success, result.FailureReason, launcher.Attempts));
        // Output has one non-empty line fewer than the attempts: none for a first success and two
        // for three attempts.
        Assert.Equal(attempts - 1, output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).Length);
    }
}
