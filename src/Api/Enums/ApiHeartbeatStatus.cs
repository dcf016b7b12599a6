/*
 * Outcomes a heartbeat can report, including a lost session or no answer.
 */
namespace L4D2AntiCheat.Client.Api.Enums;

public enum ApiHeartbeatStatus { Accepted, SessionLost, Rejected, Unavailable }
