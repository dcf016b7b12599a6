/*
 * Decides trust for a module file within an install root, or for an open-handle scan finding.
 */
using L4D2AntiCheat.Client.MemoryScan.Models;
using L4D2AntiCheat.Client.Trust.Results;

namespace L4D2AntiCheat.Client.Trust.Contracts;

public interface IBinaryTrustPolicy
{
    TrustResult CheckModule(string path, string installRoot);
    TrustResult CheckProcess(OpenHandleFinding finding);
}
