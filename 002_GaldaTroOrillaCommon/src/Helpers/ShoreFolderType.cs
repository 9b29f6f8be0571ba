/*
 * Classifies folders in the shore layout by tenant state (enabled, unexisting, disabled) and by
 * subfolder role.
 */
namespace GaldaTro.Orilla.Common.Helpers
{
    public enum ShoreFolderType
    {
        Root = 1,
        EnabledTenantRoot = 2,
        EnabledTenantUnknownSubfolder = 3,
        EnabledTenantTransactions = 4,
        EnabledTenantOutboxRoot = 5,
        EnabledTenantOutboxKnown = 6,
        EnabledTenantOutboxUnknown = 7,
        EnabledTenantNormalOutQueue = 8,
        EnabledTenantPriorityOutQueue = 9,
        EnabledTenantOutQueueHold = 10,
        EnabledTenantInQueue = 11,
        EnabledTenantBackup = 12,
        /// <summary>
        /// Each unexisting-tenant value is its enabled counterpart plus 100, for example InQueue 11
        /// becomes 111, and there is no 101 because Root has no tenant form.
        /// </summary>
        UnexistingTenantRoot = 102,
        UnexistingTenantUnknownSubfolder = 103,
        UnexistingTenantTransactions = 104,
        UnexistingTenantOutboxRoot = 105,
        UnexistingTenantOutboxKnown = 106,
        UnexistingTenantOutboxUnknown = 107,
        UnexistingTenantNormalOutQueue = 108,
        UnexistingTenantPriorityOutQueue = 109,
        UnexistingTenantOutQueueHold = 110,
        UnexistingTenantInQueue = 111,
        UnexistingTenantBackup = 112,
        /// <summary>
        /// Disabled-tenant values add 200 to the enabled value, for example Backup 12 becomes 212,
        /// so value % 100 gives the shared subfolder role and value / 100 the tenant state.
        /// </summary>
        DisabledTenantRoot = 202,
        DisabledTenantUnknownSubfolder = 203,
        DisabledTenantTransactions = 204,
        DisabledTenantOutboxRoot = 205,
        DisabledTenantOutboxKnown = 206,
        DisabledTenantOutboxUnknown = 207,
        DisabledTenantNormalOutQueue = 208,
        DisabledTenantPriorityOutQueue = 209,
        DisabledTenantOutQueueHold = 210,
        DisabledTenantInQueue = 211,
        DisabledTenantBackup = 212,
        /// <summary>
        /// Unknown is 0, which is also what an uninitialised field of this enum holds.
        /// </summary>
        Unknown = 0
    }
}
