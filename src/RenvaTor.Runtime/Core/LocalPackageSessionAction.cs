/*
 * Names the session transitions; Complete is the only one defined.
 */
namespace RenvaTor.Runtime.Core;

public enum LocalPackageSessionAction
{
    Complete,
}
