/*
 * Parses and authenticates a binary calibration artifact into a RuntimeStaticCalibrationCatalog.
 * Read copies the input, hashes the whole copy with SHA-256 and checks a 10-byte header holding
 * magic, version and record count. It then walks the records in order. Each record is a 16-byte
 * locomotive id, a forward curve, a reverse curve, and a 32-byte HMAC-SHA256 over the record's
 * preceding bytes, keyed from the organization id. ReadPoints advances the shared offset and
 * running point total. A null input returns the absent catalog; a bad format, exceeded limit,
 * duplicate or failed seal throws InvalidDataException.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace RenvaTor.Runtime.Core;

/// <summary>Authenticates one complete retained calibration source before exact identity matching.</summary>
internal static class RuntimeStaticCalibrationReader
{
    internal const string ArtifactPath = "roster/calibrations.rscal";
    internal const uint Magic = 0x4C435352u; // "RSCL" LE
    internal const ushort Version = 1;
    /// <summary>
    /// Four-byte magic, two-byte version and four-byte record count, all little-endian.
    /// </summary>
    internal const int HeaderLength = 10;
    internal const int HmacLength = 32;
    internal const int IdentityLength = 16;
    /// <summary>
    /// One control byte followed by two big-endian single-precision floats.
    /// </summary>
    internal const int PointLength = 9;
    /// <summary>
    /// The smallest record has two zero-point curves: 16 + 2 + 2 + 32 = 52 bytes.
    /// </summary>
    private const int MinimumRecordLength = IdentityLength + 2 + 2 + HmacLength;

    internal static RuntimeStaticCalibrationCatalog Read(ReadOnlyMemory<byte>? bytes, Guid organizationId)
    {
        if (bytes is null)
        {
            return RuntimeStaticCalibrationCatalog.Absent;
        }

        if (organizationId == Guid.Empty)
        {
            throw Invalid("calibration_organization_invalid");
        }

        if (bytes.Value.Length is <= 0 or > 16777216)
        {
            throw Invalid("calibration_source_size_invalid");
        }

        // Parsing, hashing and the retained Source all use this private copy, so later changes to
        // the caller's memory cannot make them disagree. AsImmutableArray wraps the array without
        // copying again.
        var owned = bytes.Value.ToArray();
        var source = ImmutableCollectionsMarshal.AsImmutableArray(owned);
        // The digest covers the entire input, including the header and every seal.
        var sha = Convert.ToHexStringLower(SHA256.HashData(owned));

        if (owned.Length < HeaderLength ||
            BinaryPrimitives.ReadUInt32LittleEndian(owned) != Magic ||
            BinaryPrimitives.ReadUInt16LittleEndian(owned.AsSpan(4, 2)) != Version)
        {
            throw Invalid("calibration_artifact_invalid");
        }

        var count = BinaryPrimitives.ReadUInt32LittleEndian(owned.AsSpan(6, 4));
        if (count is 0 or > 65536)
        {
            throw Invalid("calibration_record_count_invalid");
        }

        // Early rejection by minimum size: for example, 3 records need at least 3 × 52 = 156 bytes
        // after the header.
        if (owned.Length - HeaderLength < (long)count * MinimumRecordLength)
        {
            throw Invalid("calibration_artifact_invalid");
        }

        // Each organization gets its own key, the SHA-256 of "RSCAL-" plus the id in hyphenated D
        // format. A record sealed for one organization therefore fails the seal check under
        // another.
        var key = SHA256.HashData(Encoding.UTF8.GetBytes(
            "RSCAL-" + organizationId.ToString("D")));
        var records = ImmutableArray.CreateBuilder<RuntimeStaticCalibrationRecord>((int)count);
        var seen = new HashSet<Guid>();
        var totalPoints = 0;
        var offset = HeaderLength;

        for (var record = 0L; record < count; record++)
        {
            var recordStart = offset;
            /// <summary>
            /// Checks room for the id and the forward count; ReadPoints checks each curve's own
            /// lengths.
            /// </summary>
            if (owned.Length - offset < IdentityLength + 2)
            {
                throw Invalid("calibration_artifact_invalid");
            }

            var locomotive = new Guid(owned.AsSpan(offset, IdentityLength));
            offset += IdentityLength;
            if (locomotive == Guid.Empty)
            {
                throw Invalid("calibration_identity_invalid");
            }

            /// <summary>
            /// Duplicate ids within the file are rejected here, before the catalog matches records
            /// to the roster.
            /// </summary>
            if (!seen.Add(locomotive))
            {
                throw Invalid("calibration_identity_ambiguous");
            }

            var forward = ReadPoints(owned, ref offset, ref totalPoints);
            var reverse = ReadPoints(owned, ref offset, ref totalPoints);
            if (owned.Length - offset < HmacLength)
            {
                throw Invalid("calibration_artifact_invalid");
            }

            var declaredMac = owned.AsSpan(offset, HmacLength);
            offset += HmacLength;
            /// <summary>
            /// The MAC input runs from recordStart up to the seal, covering the id and both curves
            /// with their counts.
            /// </summary>
            var computed = HMACSHA256.HashData(key, owned.AsSpan(recordStart, offset - recordStart - HmacLength));
            /// <summary>
            /// The comparison takes constant time regardless of where the bytes first differ.
            /// </summary>
            if (!CryptographicOperations.FixedTimeEquals(declaredMac, computed))
            {
                throw Invalid("calibration_seal_invalid");
            }

            records.Add(new RuntimeStaticCalibrationRecord(locomotive, forward, reverse));
        }

        // Trailing bytes after the last record make the artifact invalid.
        if (offset != owned.Length)
        {
            throw Invalid("calibration_artifact_invalid");
        }

        // The loop added exactly count records, matching the builder's capacity as MoveToImmutable
        // requires.
        return new RuntimeStaticCalibrationCatalog(true, records.MoveToImmutable(), source, sha, null);
    }

    private static ImmutableArray<SpeedCurvePoint> ReadPoints(byte[] owned, ref int offset, ref int points)
    {
        if (owned.Length - offset < 2)
        {
            throw Invalid("calibration_artifact_invalid");
        }

        var count = BinaryPrimitives.ReadUInt16LittleEndian(owned.AsSpan(offset, 2));
        offset += 2;
        // With at most 127 points, one curve spans at most 2 + 127 × 9 = 1145 bytes.
        if (count > 127)
        {
            throw Invalid("calibration_curve_point_limit");
        }

        var length = count * PointLength;
        // Example: 3 points need 27 bytes after the count field.
        if (owned.Length - offset < length)
        {
            throw Invalid("calibration_artifact_invalid");
        }

        // The running total spans both curves of every record and is capped at 1048576. Without
        // the cap, 65536 records of two 127-point curves would reach 16646144 points.
        points += count;
        if (points > 1048576)
        {
            throw Invalid("calibration_curve_total_limit");
        }

        // An empty curve is valid and consumes only its two-byte count.
        if (count is 0)
        {
            return ImmutableArray<SpeedCurvePoint>.Empty;
        }

        var builder = new SpeedCurvePoint[count];
        for (var index = 0; index < count; index++)
        {
            var control = owned[offset];
            // The floats are big-endian, unlike the little-endian header and counts.
            var speed = BinaryPrimitives.ReadSingleBigEndian(owned.AsSpan(offset + 1, 4));
            var current = BinaryPrimitives.ReadSingleBigEndian(owned.AsSpan(offset + 5, 4));
            offset += PointLength;
            builder[index] = new SpeedCurvePoint(control, speed, current);
        }

        return ImmutableArray.Create(builder);
    }

    private static InvalidDataException Invalid(string reason) => new(reason);
}
