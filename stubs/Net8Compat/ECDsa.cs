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
    Rfc3279DerSequence,
}

public sealed class ECDsa : IDisposable
{
    private AsymmetricKeyParameter? _private;
    private ECPublicKeyParameters? _public;

    private ECDsa() { }

    /// <summary>No key yet: import one before use.</summary>
    public static ECDsa Create() => new();

    /// <summary>A fresh key pair on the named curve (only P-256/P-384/P-521 names are known).</summary>
    public static ECDsa Create(ECCurve curve)
    {
        var oid = Org.BouncyCastle.Asn1.X9.ECNamedCurveTable.GetOid(CurveName(curve))
            ?? throw new CryptographicException("不支援的曲線。");
        var gen = new ECKeyPairGenerator();
        gen.Init(new ECKeyGenerationParameters(oid, new SecureRandom()));
        var pair = gen.GenerateKeyPair();
        return new ECDsa { _private = pair.Private, _public = (ECPublicKeyParameters)pair.Public };
    }

    private static string CurveName(ECCurve curve) => (curve.Oid?.Value ?? curve.Oid?.FriendlyName) switch
    {
        "1.2.840.10045.3.1.7" or "nistP256" or "ECDSA_P256" => "P-256",
        "1.3.132.0.34" or "nistP384" or "ECDSA_P384" => "P-384",
        "1.3.132.0.35" or "nistP521" or "ECDSA_P521" => "P-521",
        _ => throw new CryptographicException("不支援的曲線。"),
    };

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

    private static ISigner Signer(HashAlgorithmName hash, DSASignatureFormat format)
    {
        string h = hash.Name switch
        {
            "SHA256" => "SHA-256", "SHA384" => "SHA-384", "SHA512" => "SHA-512",
            _ => throw new CryptographicException("不支援的雜湊演算法。"),
        };
        return SignerUtilities.GetSigner(format == DSASignatureFormat.IeeeP1363FixedFieldConcatenation
            ? h + "withPLAIN-ECDSA" : h + "withECDSA");
    }

    public void Dispose() { _private = null; _public = null; }
}
