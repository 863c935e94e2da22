/*
 * The journal treats every stage state except Passive as open.
 */
namespace RenvaTor.Runtime.Core;

public enum PackageStageState
{
    Passive,
}
