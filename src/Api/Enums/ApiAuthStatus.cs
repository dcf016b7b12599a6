/*
 * Outcomes an authentication attempt can report, including an unavailable service.
 */
namespace L4D2AntiCheat.Client.Api.Enums;

public enum ApiAuthStatus { Authenticated, Pending, DeviceMismatch, Rejected, Unavailable }
