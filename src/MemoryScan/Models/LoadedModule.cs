/*
 * Holds a loaded module's name together with its file path.
 */
namespace L4D2AntiCheat.Client.MemoryScan.Models;

public sealed record LoadedModule(string ModuleName, string ModulePath);
