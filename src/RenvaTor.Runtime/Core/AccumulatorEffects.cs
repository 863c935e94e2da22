/*
 * Holds one public schema version constant, ReadmittedSchemaVersion, for other code to compare
 * against.
 */
namespace RenvaTor.Runtime.Core;

public static class AccumulatorEffects
{
    public const int ReadmittedSchemaVersion = 35;
}
