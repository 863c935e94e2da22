/*
 * Three guidance tiers, numbered in declaration order from zero.
 */
namespace NorraTia.Domain.Enums.RenvaTor;

public enum GuidanceTier
{
    FreightEssential,
    RoleSurface,
    Informational,
}
