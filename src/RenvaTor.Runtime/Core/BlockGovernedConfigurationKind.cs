/*
 * Whether a block-governed configuration is absent, present or invalid; absent is zero.
 */
namespace RenvaTor.Runtime.Core;

internal enum BlockGovernedConfigurationKind
{
    Absent = 0,
    Present = 1,
    Invalid = 2,
}
