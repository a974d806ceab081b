// Stands in for System.Security.Cryptography.IncrementalHash, adding .NET 8's GetCurrentHash (net48 lacks it); BouncyCastle digests do the work.
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

public sealed class IncrementalHash : IDisposable
{
    private readonly IDigest _digest;

    private IncrementalHash(IDigest digest) => _digest = digest;

    public static IncrementalHash CreateHash(HashAlgorithmName hashAlgorithm) =>
        hashAlgorithm == HashAlgorithmName.SHA256 ? new(DigestUtilities.GetDigest("SHA-256"))
            : throw new CryptographicException("不支援的雜湊演算法。");

    public void AppendData(byte[] data, int offset, int count) => _digest.BlockUpdate(data, offset, count);

    public byte[] GetHashAndReset()
    {
        var result = new byte[_digest.GetDigestSize()];
        _digest.DoFinal(result, 0);
        return result;
    }

    /// <summary>Hash of the data so far; appending can go on.</summary>
    public byte[] GetCurrentHash()
    {
        var copy = (IDigest)((IMemoable)_digest).Copy();
        var result = new byte[copy.GetDigestSize()];
        copy.DoFinal(result, 0);
        return result;
    }

    public void Dispose() => _digest.Reset();
}
