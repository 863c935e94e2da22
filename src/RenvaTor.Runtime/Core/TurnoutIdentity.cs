/*
 * Identifies one turnout by a non-empty node GUID and a point count of 1 or 2. The constructor
 * throws on anything else, while TryParse returns false instead. ToString writes the GUID as 32
 * uppercase hex digits without hyphens, adding "/2" only for two points, and TryParse reads that
 * form back.
 */
namespace RenvaTor.Runtime.Core
{
    internal readonly record struct TurnoutIdentity
    {
        internal System.Guid NodeId { get; }

        internal int Points { get; }

        /// <summary>
        /// False for default(TurnoutIdentity), which bypasses the constructor and so has an empty
        /// GUID and zero points.
        /// </summary>
        internal bool IsValid =>
            NodeId != System.Guid.Empty && this.Points is 1 or 2;

        internal TurnoutIdentity(System.Guid nodeId, int points = 1)
        {
            if (nodeId == System.Guid.Empty || points is not 1 and not 2)
            {
                throw new System.IO.InvalidDataException(
                    "Turnout identity is invalid.");
            }

            this.NodeId = nodeId;
            this.Points = points;
        }

        internal static bool TryParse(
            string? value,
            out TurnoutIdentity identity)
        {
            identity = default;
            if (value is null)
            {
                return false;
            }

            var twoPoint = value.EndsWith(
                "/2",
                System.StringComparison.Ordinal);
            // Only the exact "/2" suffix is cut off before the GUID parse; any other text is read
            // as a one-point turnout.
            var suffix = twoPoint ? value[..^2] : value;
            if (!System.Guid.TryParse(suffix, out var nodeId)
                || nodeId == System.Guid.Empty)
            {
                return false;
            }

            identity = new TurnoutIdentity(
                nodeId,
                twoPoint ? 2 : 1);
            return true;
        }

        public override string ToString() =>
            this.NodeId.ToString("N").ToUpperInvariant()
            + (this.Points == 2 ? "/2" : null);
    }
}
