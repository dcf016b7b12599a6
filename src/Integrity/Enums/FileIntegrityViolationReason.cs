/*
 * Ways a file can fail integrity: absent, wrong size, or wrong hash.
 */
namespace L4D2AntiCheat.Client.Integrity.Enums;

public enum FileIntegrityViolationReason
{
    Missing,
    SizeMismatch,
    HashMismatch
}
