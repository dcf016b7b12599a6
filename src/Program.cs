/*
 * Entry point of the console client. It loads translations and checks the server argument, then
 * loads settings and telemetry and checks the client version. Next it finds the game install and
 * picks a Steam account. It starts the integrity monitor, runs the API session in the background,
 * and launches the game. After applying process protection, it starts the memory and module scans.
 * It then polls once a second until the game exits or the session task ends. Exit codes are 2 for
 * bad usage, 1 when it refuses or fails, and 0 for a normal end.
 */
using L4D2AntiCheat.Client;
using L4D2AntiCheat.Client.Api.Enums;
using L4D2AntiCheat.Client.Api.Services;
using L4D2AntiCheat.Client.GameInstall;
using L4D2AntiCheat.Client.GameLaunch;
using L4D2AntiCheat.Client.GameProtection;
using L4D2AntiCheat.Client.Integrity;
using L4D2AntiCheat.Client.Localization;
using L4D2AntiCheat.Client.Manifest;
using L4D2AntiCheat.Client.MemoryScan;
using L4D2AntiCheat.Client.Settings;
using L4D2AntiCheat.Client.Steam;
using L4D2AntiCheat.Client.Telemetry;
using L4D2AntiCheat.Client.Trust;
using Serilog;

var translator = new Translator();
translator.Load(new LanguageSelector().ResolveLanguage().Code);

if (args.Length == 0 || string.IsNullOrWhiteSpace(args[0]))
{
    Console.WriteLine(translator.T("Usage"));
    // This return happens before telemetry is configured and before the try block whose finally
    // flushes the log.
    return 2;
}

var serverAddress = args[0];
var settings = ClientSettings.Load();
TelemetrySetup.Configure(settings.ApplicationInsightsConnectionString);
try
{
    TelemetryLog.Tagged("SessionStarted").Information("Client {ClientVersion} started for server {ServerAddress}", AppVersion.Current, serverAddress);
    // The 15-second timeout and the base address cover both the version check and the API client
    // below.
    using var http = new HttpClient { BaseAddress = new Uri(settings.ApiBaseUrl), Timeout = TimeSpan.FromSeconds(15) };

    var version = await new VersionChecker(http).CheckAsync(AppVersion.Current, CancellationToken.None);
    if (version.Status is VersionCheckStatus.Outdated)
    {
        Console.WriteLine(translator.T("UpdateRequired"), AppVersion.Current, version.LatestVersion);
        return 1;
    }

    // Any status other than UpToDate or Outdated prints the unavailable message, and the client
    // carries on.
    Console.WriteLine(translator.T(version.Status is VersionCheckStatus.UpToDate ? "UpToDate" : "VersionCheckUnavailable"));

    string installRoot;
    try
    {
        installRoot = new L4D2InstallLocator().FindInstallRoot();
    }
    catch (DirectoryNotFoundException)
    {
        Console.WriteLine(translator.T("GameNotFound"));
        return 1;
    }

    var accounts = new SteamAccountRepository().GetLocalAccounts();
    if (accounts.Count == 0)
    {
        Console.WriteLine(translator.T("NoSteamAccounts"));
        return 1;
    }

    var account = new SteamAccountSelector(translator, Console.In, Console.Out).SelectAccount(accounts);
    // The Steam id is attached only once an account is chosen, so earlier log entries lack it.
    TelemetryContext.SetSteamId(account.SteamId64);

    var manifest = new ManifestRepository();
    using var trustPolicy = new BinaryTrustPolicy(manifest, new SignatureVerifier());
    using var monitor = new SessionIntegrityMonitor(new FileIntegrityVerifier(manifest), new ProtectedPathScanner(manifest), manifest,
        new OpenHandleScanner(), new ModuleScanner(), trustPolicy);
    monitor.Start(installRoot);
    // Start can invalidate the session immediately, and this is checked before any API session
    // runs.
    if (monitor.Invalidation is { } startFailure)
    {
        Console.WriteLine(translator.T("SessionInvalidated"), startFailure.Reason, startFailure.Detail);
        return 1;
    }

    using var session = new CancellationTokenSource();
    // The lambda reads the monitor each time it is called, so it turns false as soon as the
    // monitor invalidates.
    var sessionTask = new ApiSessionService(new ApiClient(http), new DeviceIdProvider(), new ConsoleChallengeReader())
        .RunAsync(account.SteamId64, installRoot, () => monitor.IsReady && !monitor.IsInvalidated, session.Token);

    using var liveness = new GameProcessLivenessChecker();
    var launcher = new GameLauncher(installRoot, account, monitor, new UserProcessLauncher(), liveness, trustPolicy, TimeSpan.FromMinutes(3));
    var launch = new GameLaunchOrchestrator(launcher, translator, Console.Out, TimeSpan.FromSeconds(5)).LaunchOrRetry(serverAddress);
    if (!launch.Success)
    {
        Console.WriteLine(translator.T($"LaunchFailed.{launch.FailureReason}"));
        // Cancelling stops the background session before the early return.
        session.Cancel();
        return 1;
    }

    var protection = new GameProcessProtector().Protect(launch.ProcessId);
    TelemetryLog.Tagged("GameProcessProtection").Information("Game process protection {ProtectionApplied} ({NativeError})",
        protection.Success, protection.NativeError);
    // A protection failure only prints a warning, and the session continues.
    if (!protection.Success) Console.WriteLine(translator.T("ProtectionFailed"), protection.NativeError);

    monitor.StartMemoryScan(launch.ProcessId);
    monitor.StartModuleScan(launch.ProcessId);
    Console.WriteLine(translator.T("GameRunning"));

    // The account id is what ActiveUser holds. For example, SteamID64 76561197960265729 gives 1.
    var accountId = SteamRegistry.AccountId(account.SteamId64);
    var invalidationShown = false;
    while (liveness.IsAlive(launch.ProcessId) && !sessionTask.IsCompleted)
    {
        // This is checked on every pass, so switching Steam accounts mid-game invalidates the
        // session within about a second.
        if (SteamRegistry.GetActiveUser() != accountId) monitor.InvalidateSteamIdentity();
        // The flag makes the invalidation message print once, even though the loop keeps running.
        if (!invalidationShown && monitor.Invalidation is { } invalidation)
        {
            Console.WriteLine(translator.T("SessionInvalidated"), invalidation.Reason, invalidation.Detail);
            invalidationShown = true;
        }

        // WhenAny wakes early when the session ends, and it does not throw if the session task
        // faulted.
        await Task.WhenAny(sessionTask, Task.Delay(TimeSpan.FromSeconds(1)));
    }

    session.Cancel();
    try
    {
        // Awaiting here surfaces any exception from the session task, which is logged instead of
        // ending the program.
        await sessionTask;
    }
    catch (Exception exception)
    {
        Log.Error(exception, "The anti-cheat session failed");
    }

    TelemetryLog.Tagged("SessionEnded").Information("Session ended {@Statistics}", monitor.Statistics);
    Console.WriteLine(translator.T("SessionEnded"));
    return 0;
}
catch (Exception exception)
{
    // Logged before the finally block below closes the log.
    TelemetrySetup.LogUnhandled(exception);
    // After logging, the exception is rethrown so that the process still fails.
    throw;
}
finally
{
    // Closing the log flushes any buffered entries on every exit from the try block.
    await Log.CloseAndFlushAsync();
}
