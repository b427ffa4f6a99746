namespace DynamicIsland.Core.ChatAi;

/// <summary>
/// Persetujuan aksi agen dengan memperhatikan aturan kunci layar.
/// </summary>
public static class AgentAccess
{
    /// <summary>Izin penuh melewati konfirmasi, kecuali kunci layar memilih tetap bertanya.</summary>
    public static bool BypassesConsent(AgentAction action, bool fullAccess, bool lockStillAsks) =>
        fullAccess && action.NeedsConfirmation && (!lockStillAsks || action.Kind != AgentActionKind.Lock);
}
