// Stands in for System.Security.Cryptography.ECDsa (P-256 import/export, SignData/VerifyData with DSASignatureFormat), which throws under Mono; BouncyCastle does the work.
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

public enum DSASignatureFormat
{
    IeeeP1363FixedFieldConcatenation,
}

public sealed class ECDsa : IDisposable
{
    private AsymmetricKeyParameter? _private;
    private ECPublicKeyParameters? _public;

    private ECDsa() { }

    /// <summary>No key yet: import one before use.</summary>
    public static ECDsa Create() => new();

    /// <summary>A fresh key pair on the named curve (P-256 only).</summary>
    public static ECDsa Create(ECCurve curve)
    {
        var oid = Org.BouncyCastle.Asn1.X9.ECNamedCurveTable.GetOid(CurveName(curve));
        var gen = new ECKeyPairGenerator();
        gen.Init(new ECKeyGenerationParameters(oid, new SecureRandom()));
        var pair = gen.GenerateKeyPair();
        return new ECDsa { _private = pair.Private, _public = (ECPublicKeyParameters)pair.Public };
    }

    /// <summary>
    /// Only P-256 is accepted here; .NET's ECDsa also supports P-384 and P-521.
    /// </summary>
    private static string CurveName(ECCurve curve) => (curve.Oid?.Value ?? curve.Oid?.FriendlyName) switch
    {
        "1.2.840.10045.3.1.7" or "nistP256" or "ECDSA_P256" => "P-256",
        _ => throw new CryptographicException("不支援的曲線。"),
    };

    /// <summary>
    /// Gives 0 before a key is imported; .NET's ECDsa.Create() already reports a key size of its
    /// own.
    /// </summary>
    public int KeySize => _public?.Parameters.Curve.FieldSize ?? 0;

    public void ImportSubjectPublicKeyInfo(byte[] source, out int bytesRead)
    {
        try
        {
            var spki = SubjectPublicKeyInfo.GetInstance(source);
            _public = (ECPublicKeyParameters)PublicKeyFactory.CreateKey(spki);
            _private = null;
            bytesRead = spki.GetDerEncoded().Length;
        }
        catch (Exception ex) when (ex is not CryptographicException)
        {
            throw new CryptographicException("公開金鑰格式不正確。", ex);
        }
    }

    public byte[] ExportSubjectPublicKeyInfo() =>
        SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(Public).GetDerEncoded();

    public byte[] SignData(byte[] data, HashAlgorithmName hashAlgorithm, DSASignatureFormat signatureFormat)
    {
        var signer = Signer(hashAlgorithm, signatureFormat);
        signer.Init(true, _private ?? throw new CryptographicException("沒有私密金鑰。"));
        signer.BlockUpdate(data, 0, data.Length);
        return signer.GenerateSignature();
    }

    public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm, DSASignatureFormat signatureFormat)
    {
        var signer = Signer(hashAlgorithm, signatureFormat);
        signer.Init(false, Public);
        signer.BlockUpdate(data, 0, data.Length);
        try { return signer.VerifySignature(signature); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException) { return false; }
    }

    private ECPublicKeyParameters Public => _public ?? throw new CryptographicException("沒有金鑰。");

    /// <summary>SHA-256 with the signature as fixed-size r‖s (the only format callers use).</summary>
    private static ISigner Signer(HashAlgorithmName hash, DSASignatureFormat format) =>
        hash == HashAlgorithmName.SHA256 ? SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA")
            : throw new CryptographicException("不支援的雜湊演算法。");

    public void Dispose() { _private = null; _public = null; }
}
