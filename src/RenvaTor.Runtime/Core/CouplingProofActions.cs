/*
 * Names the BeforeCouplingProof trigger and proof actions: Hook needs that exact trigger with
 * proof.stretchTest, while Family accepts any non-null action starting with the prefix.
 */
namespace RenvaTor.Runtime.Core;

public static class CouplingProofActions
{
    public const string Trigger = "BeforeCouplingProof";
    public const string Prefix = "proof.";
    public const string StretchTest = "proof.stretchTest";

    public static bool Hook(string trigger, string action) =>
        trigger == Trigger && action == StretchTest;

    public static bool Family(string action) =>
        action is not null && action.StartsWith(Prefix, StringComparison.Ordinal);
}
