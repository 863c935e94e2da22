/*
 * Names the fact keys and value constants for a control lease and its train. It also gives a
 * lookup table flagging each fact by exact key.
 */
using System.Collections.Frozen;

namespace RenvaTor.Runtime.Core;

public static class ControlLeaseFactVocabulary
{
    public const string LeasePath = "lease.path";
    public const string LeaseGrant = "lease.grant";
    public const string LeaseRoleCode = "lease.roleCode";
    public const string TrainId = "train.id";
    public const string TrainName = "train.name";
    public const string PathDirect = "direct";
    public const string PathRelay = "relay";
    public const string GrantTrain = "train";
    public const string GrantBoard = "board";

    /// <summary>
    /// Only the two train facts map to true and the three lease facts map to false. The path and
    /// grant values are not keys here.
    /// </summary>
    public static FrozenDictionary<string, bool> Facts { get; } =
        new Dictionary<string, bool>(StringComparer.Ordinal)
        {
            [LeasePath] = false,
            [LeaseGrant] = false,
            [LeaseRoleCode] = false,
            [TrainId] = true,
            [TrainName] = true
        }.ToFrozenDictionary(StringComparer.Ordinal);
}
