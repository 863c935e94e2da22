using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>
/// SRP-6a primitives (RFC 5054) over a fixed group: x = H(s | H(I : p)),
/// v = g^x, u = H(pad(A) | pad(B)), S = (B - k * g^x) ^ (a + u * x).
/// </summary>
internal static class MeshSrp
{
    public sealed record Group(BigInteger N, BigInteger G, int Bytes);

    /// <summary>RFC 5054 1024-bit group, g = 2.</summary>
    public static Group Rfc5054Group1024 { get; } = Parse(
        "EEAF0AB9ADB38DD69C33F80AFA8FC5E86072618775FF3C0B9EA2314C9C256576D674DF7496EA81D3383B4813D692C6E0E0D5D8E250B98BE48E495C1D6089DAD15DC7D7B46154D6B6CE8EF4AD69B15D4982559B297BCF1885C529F566660E57EC68EDBC3C05726CC02FD4CBF4976EAA9AFD5138FE8376435B9FC61D2FC0EB06E3", 2);

    /// <summary>RFC 5054 2048-bit group, g = 2.</summary>
    public static Group Rfc5054Group2048 { get; } = Parse(
        "AC6BDB41324A9A9BF166DE5E1389582FAF72B6651987EE07FC3192943DB56050A37329CBB4A099ED8193E0757767A13DD52312AB4B03310DCD7F48A9DA04FD50E8083969EDB767B0CF6095179A163AB3661A05FBD5FAAAE82918A9962F0B93B855F97993EC975EEAA80D740ADBF4FF747359D041D5C33EA71D281E446B14773BCA97B43A23FB801676BD207A436C6481F1D2B9078717461A5B9D32E688F87748544523B524B0D57D5EA77A2775D2ECFA032CFBDBF52FB3786160279004E57AE6AF874E7303CE53299CCC041C7BC308D82A5698F3A8D0C38271AE35F8E9DBFBB694B5C803D89F7AE435DE236D525F54759B65E372FCD68EF20FA7111F9E4AFF73", 2);

    private static Group Parse(string hex, int generator)
    {
        var bytes = Convert.FromHexString(hex.Replace(" ", "", StringComparison.Ordinal));
        return new Group(FromBytes(bytes), generator, bytes.Length);
    }

    public static BigInteger FromBytes(ReadOnlySpan<byte> bytes) => new(bytes, isUnsigned: true, isBigEndian: true);

    /// <summary>Left pads a field element to the group's byte length.</summary>
    public static byte[] Pad(Group group, BigInteger value)
    {
        // Negative values and values of N or more are refused, so the result always fits
        // group.Bytes and stays a reduced field element.
        if (value.Sign < 0 || value >= group.N) throw new CryptographicException("mesh_srp_value_out_of_range");
        var bytes = new byte[group.Bytes];
        var need = value.GetByteCount(isUnsigned: true);
        // Writing from offset Bytes - need leaves leading zeros. For example, a value 0x01FF in a
        // 128-byte group is written to bytes 126 and 127.
        if (!value.TryWriteBytes(bytes.AsSpan(group.Bytes - need), out _, isUnsigned: true, isBigEndian: true))
            throw new CryptographicException("mesh_srp_value_out_of_range");
        return bytes;
    }

    /// <summary>
    /// Zero still hashes as one byte, never as an empty array.
    /// </summary>
    private static byte[] Unpadded(BigInteger value) =>
        value.IsZero ? [0] : value.ToByteArray(isUnsigned: true, isBigEndian: true);

    private static byte[] Hash(HashAlgorithmName algorithm, params byte[][] parts)
    {
        using var hash = IncrementalHash.CreateHash(algorithm);
        foreach (var part in parts) hash.AppendData(part);
        return hash.GetHashAndReset();
    }

    /// <summary>k = H(unpad(N) | pad(g)).</summary>
    public static BigInteger K(Group group, HashAlgorithmName algorithm) =>
        FromBytes(Hash(algorithm, Unpadded(group.N), Pad(group, group.G)));

    /// <summary>x = H(s | H(I : p)).</summary>
    public static BigInteger X(HashAlgorithmName algorithm, ReadOnlySpan<byte> salt, string identity, ReadOnlySpan<byte> password)
    {
        // The inner hash covers the UTF-8 identity, then a single ':' byte, then the raw password
        // bytes.
        var inner = Hash(algorithm, [.. Encoding.UTF8.GetBytes(identity), (byte)':',.. password]);
        return FromBytes(Hash(algorithm, salt.ToArray(), inner));
    }

    /// <summary>v = g^x.</summary>
    public static BigInteger Verifier(Group group, BigInteger x) => BigInteger.ModPow(group.G, x, group.N);

    /// <summary>u = H(pad(A) | pad(B)).</summary>
    public static BigInteger U(Group group, HashAlgorithmName algorithm, BigInteger a, BigInteger b) =>
        FromBytes(Hash(algorithm, Pad(group, a), Pad(group, b)));

    public static BigInteger ClientPublic(Group group, BigInteger secret) => BigInteger.ModPow(group.G, secret, group.N);

    /// <summary>B = (k * v + g^b) mod N.</summary>
    public static BigInteger ServerPublic(Group group, BigInteger k, BigInteger verifier, BigInteger secret) =>
        (k * verifier + BigInteger.ModPow(group.G, secret, group.N)) % group.N;

    /// <summary>S = (B - k * g^x) ^ (a + u * x) mod N, or null when B is
    /// not in [1, N-1] or u is zero.</summary>
    public static BigInteger? ClientSecret(Group group, BigInteger k, BigInteger x, BigInteger a, BigInteger serverPublic, BigInteger u)
    {
        // B must be nonzero mod N and u nonzero, otherwise the secret would not depend on the
        // password.
        if (serverPublic.Sign <= 0 || serverPublic >= group.N || u.IsZero) return null;
        var basePart = (serverPublic - k * BigInteger.ModPow(group.G, x, group.N)) % group.N;
        // In C#, % keeps the dividend's sign, so a negative remainder is lifted back into [0, N).
        if (basePart.Sign < 0) basePart += group.N;
        return BigInteger.ModPow(basePart, a + u * x, group.N);
    }

    /// <summary>S = (A * v^u) ^ b mod N, or null when A is not in
    /// [1, N-1] or u is zero.</summary>
    public static BigInteger? ServerSecret(Group group, BigInteger verifier, BigInteger b, BigInteger clientPublic, BigInteger u)
    {
        if (clientPublic.Sign <= 0 || clientPublic >= group.N || u.IsZero) return null;
        // A * v^u is reduced before the outer power to keep the operands small.
        return BigInteger.ModPow(clientPublic * BigInteger.ModPow(verifier, u, group.N) % group.N, b, group.N);
    }

    /// <summary>
    /// The secret is a uniform 256-bit value, which may be zero.
    /// </summary>
    public static BigInteger NewSecret() => FromBytes(RandomNumberGenerator.GetBytes(32));

    /// <summary>Decodes a wire field element (base64) of the padded
    /// length, 0 &lt; value &lt; N; null if malformed or out of range.</summary>
    public static BigInteger? ReadElement(Group group, string base64)
    {
        byte[] bytes;
        try { bytes = Convert.FromBase64String(base64); }
        catch (FormatException) { return null; }
        // The element must be exactly the padded group length, so short or stripped encodings are
        // refused.
        if (bytes.Length != group.Bytes) return null;
        var value = FromBytes(bytes);
        return value.Sign > 0 && value < group.N ? value : null;
    }
}
