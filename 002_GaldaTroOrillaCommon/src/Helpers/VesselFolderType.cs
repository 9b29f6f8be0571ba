/*
 * Classifies folders in the vessel layout by tenant state and subfolder role, including inbox
 * folders.
 */
namespace GaldaTro.Orilla.Common.Helpers
{
    public enum VesselFolderType
    {
        Root = 1,
        EnabledTenantRoot = 2,
        EnabledTenantUnknownSubfolder = 3,
        EnabledTenantTransactions = 4,
        EnabledTenantInboxRoot = 5,
        EnabledTenantInboxKnown = 6,
        EnabledTenantInboxUnknown = 7,
        EnabledTenantNormalOutQueue = 8,
        EnabledTenantPriorityOutQueue = 9,
        EnabledTenantOutQueueHold = 10,
        EnabledTenantInQueue = 11,
        /// <summary>
        /// Unexisting-tenant values are the enabled ones plus 100, for example InboxKnown 6 becomes
        /// 106, and 101 is skipped because Root has no tenant form.
        /// </summary>
        UnexistingTenantRoot = 102,
        UnexistingTenantUnknownSubfolder = 103,
        UnexistingTenantTransactions = 104,
        UnexistingTenantInboxRoot = 105,
        UnexistingTenantInboxKnown = 106,
        UnexistingTenantInboxUnknown = 107,
        UnexistingTenantNormalOutQueue = 108,
        UnexistingTenantPriorityOutQueue = 109,
        UnexistingTenantOutQueueHold = 110,
        UnexistingTenantInQueue = 111,
        /// <summary>
        /// Disabled-tenant values add 200, for example InQueue 11 becomes 211, so value % 100 gives
        /// the role across all three states.
        /// </summary>
        DisabledTenantRoot = 202,
        DisabledTenantUnknownSubfolder = 203,
        DisabledTenantTransactions = 204,
        DisabledTenantInboxRoot = 205,
        DisabledTenantInboxKnown = 206,
        DisabledTenantInboxUnknown = 207,
        DisabledTenantNormalOutQueue = 208,
        DisabledTenantPriorityOutQueue = 209,
        DisabledTenantOutQueueHold = 210,
        DisabledTenantInQueue = 211,
        /// <summary>
        /// Unknown is 0, the default value of this enum.
        /// </summary>
        Unknown = 0
    }
}
