// Stands in for System.Security.Cryptography.AesGcm (BCrypt-only, fails under Mono); BouncyCastle does AES-GCM.
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

public sealed class AesGcm : IDisposable
{
    private byte[] _key;
    private readonly int _tagSize;

    public AesGcm(byte[] key, int tagSizeInBytes)
    {
        if (key is null || key.Length is not (16 or 24 or 32)) throw new CryptographicException("金鑰長度不正確。");
        if (tagSizeInBytes is < 12 or > 16) throw new ArgumentException("標籤長度不正確。", nameof(tagSizeInBytes));
        _key = (byte[])key.Clone();
        _tagSize = tagSizeInBytes;
    }

    public void Encrypt(byte[] nonce, byte[] plaintext, byte[] ciphertext, byte[] tag, byte[]? associatedData = null)
    {
        if (ciphertext.Length != plaintext.Length || tag.Length != _tagSize) throw new ArgumentException("輸出長度不正確。");
        var gcm = Cipher(true, nonce, associatedData);
        var output = new byte[gcm.GetOutputSize(plaintext.Length)];
        int n = gcm.ProcessBytes(plaintext, 0, plaintext.Length, output, 0);
        gcm.DoFinal(output, n);
        Buffer.BlockCopy(output, 0, ciphertext, 0, plaintext.Length);
        Buffer.BlockCopy(output, plaintext.Length, tag, 0, _tagSize);
    }

    /// <summary>Throws CryptographicException when the tag does not match (wrong key or altered data).</summary>
    public void Decrypt(byte[] nonce, byte[] ciphertext, byte[] tag, byte[] plaintext, byte[]? associatedData = null)
    {
        if (plaintext.Length != ciphertext.Length || tag.Length != _tagSize) throw new ArgumentException("輸出長度不正確。");
        var gcm = Cipher(false, nonce, associatedData);
        var input = new byte[ciphertext.Length + tag.Length];
        Buffer.BlockCopy(ciphertext, 0, input, 0, ciphertext.Length);
        Buffer.BlockCopy(tag, 0, input, ciphertext.Length, tag.Length);
        var output = new byte[gcm.GetOutputSize(input.Length)];
        try
        {
            int n = gcm.ProcessBytes(input, 0, input.Length, output, 0);
            gcm.DoFinal(output, n);
        }
        catch (InvalidCipherTextException ex)
        {
            // A tag mismatch throws a plain CryptographicException here and leaves plaintext
            // untouched; .NET throws AuthenticationTagMismatchException and zeroes plaintext.
            throw new CryptographicException("驗證標籤不符。", ex);
        }
        Buffer.BlockCopy(output, 0, plaintext, 0, plaintext.Length);
    }

    private GcmBlockCipher Cipher(bool encrypt, byte[] nonce, byte[]? aad)
    {
        if (nonce is null || nonce.Length != 12) throw new ArgumentException("nonce 長度必須是 12。", nameof(nonce));
        var gcm = new GcmBlockCipher(new AesEngine());
        gcm.Init(encrypt, new AeadParameters(new KeyParameter(_key), _tagSize * 8, nonce, aad));
        return gcm;
    }

    public void Dispose() => Array.Clear(_key, 0, _key.Length);
}
