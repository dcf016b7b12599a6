/*
 * Native layouts for a handle snapshot header and for token privilege data. TokenPrivileges has
 * inline room for exactly one privilege entry.
 */
namespace L4D2AntiCheat.Client.MemoryScan.Native;

internal struct SystemHandleInformationExHeader
{
    public nuint NumberOfHandles;
    public nuint Reserved;
}

internal struct LuidStruct
{
    public uint LowPart;
    public int HighPart;
}

internal struct LuidAndAttributes
{
    public LuidStruct Luid;
    public uint Attributes;
}

internal struct TokenPrivileges
{
    public uint PrivilegeCount;
    public LuidAndAttributes Privileges;
}
