/*
 * Outcomes a client version check can report, including when no answer came.
 */
namespace L4D2AntiCheat.Client.Api.Enums;

public enum VersionCheckStatus { UpToDate, Outdated, Unavailable }
