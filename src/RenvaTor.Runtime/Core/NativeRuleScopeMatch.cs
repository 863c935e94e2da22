/*
 * Three-way scope test result, where Unresolved is kept apart from NoMatch.
 */
namespace RenvaTor.Runtime.Core;

internal enum NativeRuleScopeMatch
{
    Match,
    NoMatch,
    Unresolved,
}
