/*
 * Six relation values, Anticipated through Travel; a default value is Anticipated.
 */
namespace RenvaTor.Runtime.Core;

internal enum NativeCivilSpeedScopeRelation
{
    Anticipated,
    Approach,
    Current,
    Next,
    Occupied,
    Travel,
}
