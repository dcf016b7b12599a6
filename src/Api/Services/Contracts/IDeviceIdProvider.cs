/*
 * Supplies the device identifier string for this machine.
 */
namespace L4D2AntiCheat.Client.Api.Services.Contracts;

public interface IDeviceIdProvider
{
    string GetDeviceId();
}
