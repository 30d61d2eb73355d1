/*
 * Protects only local players, while attached or same-player transfers before until.
 */
namespace CrowsNest;

internal static class TransferRules
{
    internal static bool Protect(bool local, bool attached, bool sameTransferPlayer,
        float now, float until) =>
        local && (attached || (sameTransferPlayer && now < until));
}
