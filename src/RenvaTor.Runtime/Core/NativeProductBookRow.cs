/*
 * Serializes a rule row into fixed-order, length-prefixed text and hashes it with SHA-256, so
 * equal field values give the same digest. Id is left out, so rows that differ only in Id hash
 * alike.
 */
using System;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

public sealed record NativeProductBookRow(
    Guid Id,
    string RuleNumber,
    string Name,
    string Description,
    string TriggerType,
    string ActionType,
    DateOnly? EffectiveFrom,
    DateOnly? EffectiveTo,
    int Priority,
    bool IsActive,
    string ConditionExpressionText,
    string ActionParamsJson,
    string AppliesToJson,
    Guid? PrimarySourceSectionId)
{
    /// <summary>
    /// Each field takes one line: its UTF-8 byte count, a colon, then the value, or "-" when null.
    /// For example, Name "é" becomes "2:é". The prefix keeps values containing newlines or colons
    /// from running together.
    /// </summary>
    public string CanonicalText()
    {
        StringBuilder builder = new();
        string?[] fields =
        [
            RuleNumber,
            Name,
            Description,
            TriggerType,
            ActionType,
            FormatDate(EffectiveFrom),
            FormatDate(EffectiveTo),
            Priority.ToString(CultureInfo.InvariantCulture),
            IsActive ? "true" : "false",
            ConditionExpressionText,
            ActionParamsJson,
            AppliesToJson,
            PrimarySourceSectionId?.ToString("D")
        ];

        foreach (string? field in fields)
        {
            builder.Append(field is null
                ? "-"
                : $"{Encoding.UTF8.GetByteCount(field).ToString(CultureInfo.InvariantCulture)}:{field}")
                .Append('\n');
        }

        return builder.ToString();
    }

    /// <summary>
    /// Returns 64 lowercase hex characters computed over the UTF-8 bytes of CanonicalText.
    /// </summary>
    public string Sha256() =>
        Convert.ToHexStringLower(SHA256.HashData(
            Encoding.UTF8.GetBytes(CanonicalText())));

    /// <summary>
    /// A null date stays null, which CanonicalText writes as "-".
    /// </summary>
    internal static string? FormatDate(DateOnly? value) =>
        value?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
