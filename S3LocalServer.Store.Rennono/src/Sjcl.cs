using Org.BouncyCastle.Math;

namespace S3LocalServer.Storage.Rennono;

/// <summary>
/// Hex form of a field element: the bits above the low 360 unpadded, then the low 360 bits as
/// 90 hex digits.
/// </summary>
internal static class Sjcl
{
    /// <summary>
    /// A value below 2^360 still gets a high part of "0", giving 91 digits.
    /// </summary>
    public static string Hex(BigInteger coordinate) =>
        coordinate.ShiftRight(360).ToString(16) + coordinate.Mod(BigInteger.One.ShiftLeft(360)).ToString(16).PadLeft(90, '0');
}
