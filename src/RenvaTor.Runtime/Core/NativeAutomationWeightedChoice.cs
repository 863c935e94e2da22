/*
 * Makes a reproducible weighted pick: weights become exact integers over a 10^28 denominator, the
 * SHA-256 digest of a newline-joined payload built from the seed, ids, path and ordinals is scaled
 * into [0, total), and the first alternative whose running sum passes that point is returned.
 */
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace RenvaTor.Runtime.Core;

/// <summary>The runtime's one Tree weighted choice: the exact uniform draw.</summary>
internal static class NativeAutomationWeightedChoice
{
    internal const string Algorithm = "rcd-rule-choice-v1";
    internal const int CoefficientScale = 28;

    internal static int Select(
        long seed, Guid layoutId, Guid ruleId, Guid scopeId,
        string path, long invocationOrdinal, long drawOrdinal,
        IReadOnlyList<decimal> weights)
    {
        ArgumentNullException.ThrowIfNull(weights);
        // Empty ids, an empty or over-512-character path, a non-positive ordinal or an empty
        // weight list are all refused with the same exception.
        if (layoutId == Guid.Empty || ruleId == Guid.Empty || scopeId == Guid.Empty ||
            string.IsNullOrEmpty(path) || path.Length > 512 ||
            invocationOrdinal <= 0 || drawOrdinal <= 0 || weights.Count == 0)
            throw Invalid();
        var coefficients = new BigInteger[weights.Count];
        BigInteger total = 0;
        var hasPositive = false;
        for (var index = 0; index < weights.Count; index++) {
            var weight = weights[index];
            if (weight < 0m) throw Invalid();
            var coefficient = Coefficient(weight);
            coefficients[index] = coefficient;
            total += coefficient;
            hasPositive |= coefficient > 0;
        }
        if (!hasPositive || total <= 0) throw Invalid();
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(Payload(
            seed, layoutId, ruleId, scopeId, path, invocationOrdinal, drawOrdinal)));
        // The digest d is below 2^256, so d * total >> 256 falls in [0, total); with weights 1 and
        // 3 it falls in [0, 4*10^28), and index 0 owns [0, 10^28).
        var digitPosition = new BigInteger(digest, isUnsigned: true, isBigEndian: true) * total >> 256;
        BigInteger lower = 0;
        // A zero coefficient never raises the running sum past the point, so it is never picked.
        for (var index = 0; index < coefficients.Length; index++) {
            lower += coefficients[index];
            if (lower > digitPosition) return index;
        }
        throw Invalid();
    }

    /// <summary>
    /// Invariant-culture numbers and hyphenated GUIDs keep the hashed text, and so the draw,
    /// independent of the machine's culture.
    /// </summary>
    internal static string Payload(
        long seed, Guid layoutId, Guid ruleId, Guid scopeId, string path,
        long invocationOrdinal, long drawOrdinal)
        => string.Join((char)10, [Algorithm, seed.ToString(System.Globalization.CultureInfo.InvariantCulture),
            layoutId.ToString("D"), ruleId.ToString("D"), scopeId.ToString("D"), path,
            invocationOrdinal.ToString(System.Globalization.CultureInfo.InvariantCulture),
            drawOrdinal.ToString(System.Globalization.CultureInfo.InvariantCulture)]);

    /// <summary>
    /// Lowercase hex of the same digest Select draws from.
    /// </summary>
    internal static string PayloadSha256(
        long seed, Guid layoutId, Guid ruleId, Guid scopeId, string path,
        long invocationOrdinal, long drawOrdinal)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Payload(
            seed, layoutId, ruleId, scopeId, path, invocationOrdinal, drawOrdinal))));

    /// <summary>Converts a weight to the common denominator: its exact decimal coefficient when
    ///     the coefficient is nonzero, and the canonical zero integer otherwise (a coefficient-zero
    ///     alternative can never be selected at a nonzero total). Refuses a negative or
    ///     exponent-greater-than-28 weight fail-closed.</summary>
    private static BigInteger Coefficient(decimal value)
    {
        if (value == 0m) return BigInteger.Zero;
        var bits = decimal.GetBits(value);
        // A set sign bit means a negative weight; bits 16 to 23 of the flags word hold the scale.
        if (bits[3] < 0) throw Invalid();
        var exponent = (bits[3] >> 16) & 0xff;
        if (exponent > CoefficientScale) throw Invalid();
        // The 96-bit mantissa times 10^(28 - scale) is the weight times 10^28 exactly: 1.5m
        // (mantissa 15, scale 1) becomes 15 * 10^27.
        var coefficient = ((BigInteger)(uint)bits[2] << 64) | ((BigInteger)(uint)bits[1] << 32) | (uint)bits[0];
        return coefficient * BigInteger.Pow(10, CoefficientScale - exponent);
    }

    private static InvalidDataException Invalid() => new("automation_tree_choice_invalid");
}
