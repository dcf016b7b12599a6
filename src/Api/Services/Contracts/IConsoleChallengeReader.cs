/*
 * Reads the latest challenge text found under a game install root.
 */
namespace L4D2AntiCheat.Client.Api.Services.Contracts;

public interface IConsoleChallengeReader
{
    string ReadLatest(string installRoot);
}
