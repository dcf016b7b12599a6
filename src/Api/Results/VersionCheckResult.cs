/*
 * Pairs a version-check status with the latest version, which may be null.
 */
using L4D2AntiCheat.Client.Api.Enums;

namespace L4D2AntiCheat.Client.Api.Results;

public sealed record VersionCheckResult(
    VersionCheckStatus Status,
    string? LatestVersion);
