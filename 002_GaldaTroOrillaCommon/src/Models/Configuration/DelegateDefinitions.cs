/*
 * Callback signatures for tenant updates: one decides whether two shore tenants match, and the
 * other applies new values to an existing tenant.
 */
namespace GaldaTro.Orilla.Common.Models.Configuration
{
    public delegate bool UpdateTenantsMatchCallback(
        OrillaShoreServerConfigurationTenant item1,
        OrillaShoreServerConfigurationTenant item2);

    public delegate void UpdateTenantsUpdateCallback(
        OrillaShoreServerConfigurationTenant itemToUpdate,
        OrillaShoreServerConfigurationTenant newValues);
}
