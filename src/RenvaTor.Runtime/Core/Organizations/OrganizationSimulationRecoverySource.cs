/*
 * Whether a simulation recovery source is native or imported; Native is the default.
 */
namespace RenvaTor.Runtime.Core.Organizations;

internal enum OrganizationSimulationRecoverySource { Native, Imported }
