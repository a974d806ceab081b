/*
 * Covers signed, encrypted rule packs. RulePackWriter validates the content, encrypts it with a
 * key from a RulePackKeyRing and signs it with an ECDSA P-256 key under a one-byte key id.
 * RulePackReader needs that id's public key and the same ring to read the pack back. Master is
 * random on each run, so packs written here can only be read through Ring.
 */
using System.Security.Cryptography;
using MELNERIO.Security.RulePack;

public class RulePackTests
{
    private static readonly byte[] Master = RandomNumberGenerator.GetBytes(32);
    /// <summary>
    /// Ring makes key id 3 current and holds Master under it; Write uses the current key unless
    /// another id is passed.
    /// </summary>
    private static readonly RulePackKeyRing Ring = new(3, new Dictionary<byte, byte[]> { [3] = Master });

    private static RulePackHeader Header() => new()
    {
        Version = "2026.11.01.1", Issuer = "MELNERIO", Note = "測試", IssuedAt = new DateTimeOffset(2026, 11, 1, 9, 0, 0, TimeSpan.FromHours(8)),
        MinProductVersion = new() { ["ZoneEye"] = "2.2" },
    };

    /// <summary>
    /// The defaults are valid; each test overrides one field to provoke a single validation error.
    /// </summary>
    private static RulePackRule Rule(string id = "MELNERIO-2026-0001", string pattern = @"union\s+select") => new()
    {
        Id = id, Action = "add", Domain = "db-content", Name = "SQL 注入", Severity = "高",
        Prefilter = ["union"], Patterns = [pattern],
    };

    private static RulePackContent Content(params RulePackRule[] rules) => new() { Rules = rules.ToList() };

    /// <summary>
    /// Maps the signing key id to the key's public part in SubjectPublicKeyInfo form; another id
    /// makes the signing key unknown.
    /// </summary>
    private static RulePackReader Reader(ECDsa key, byte keyId = 7) =>
        new(new Dictionary<byte, byte[]> { [keyId] = key.ExportSubjectPublicKeyInfo() }, Ring);

    [Fact]
    public void WrittenPackReadsBackWithHeaderAndRules()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var bytes = new RulePackWriter(Ring).Write(Header(), Content(Rule(), new RulePackRule
        {
            Id = "MELNERIO-0000-0201", Action = "update", Domain = "web-behavior", Description = "調門檻",
            Parameters = new() { ["Threshold"] = 50 },
        }), key, 7);

        var pack = Reader(key).Read(bytes);

        // PackId joins issuer and version with '-', and RuleCount is taken from the rules.
        Assert.Equal("MELNERIO-2026.11.01.1", pack.Header.PackId);
        Assert.Equal(2, pack.Header.RuleCount);
        // IssuedAt keeps its +08:00 offset through the round trip.
        Assert.Equal("2026-11-01 09:00:00+08:00", pack.Header.IssuedAt.ToString("yyyy-MM-dd HH:mm:sszzz"));
        Assert.Equal(@"union\s+select", Assert.Single(pack.RulesForDomain("db-content")).Patterns![0]);
        // Parameter values come back as int 50, and fields left unset stay null.
        Assert.Equal(50, pack.Rules[1].Parameters!["Threshold"]);
        Assert.Null(pack.Rules[1].Name);
        Assert.True(pack.IsProductVersionSupported("ZoneEye", new Version(2, 2, 0, 0)));
        Assert.False(pack.IsProductVersionSupported("ZoneEye", new Version(2, 1)));
        // Sha256 is the hash of the whole pack as written.
        Assert.Equal(RulePackReader.ComputeSha256(bytes), pack.Sha256);
    }

    [Fact]
    public void TamperedOrForeignPackIsRefused()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var bytes = new RulePackWriter(Ring).Write(Header(), Content(Rule()), key, 7);

        var tampered = (byte[])bytes.Clone();
        // One flipped bit breaks the signature, and so does a different signing key; an unknown
        // key id gives UnknownSignatureKey instead.
        tampered[tampered.Length - 100] ^= 1;
        Assert.Equal(RulePackError.BadSignature, Assert.Throws<RulePackException>(() => Reader(key).Read(tampered)).Error);
        Assert.Equal(RulePackError.BadSignature, Assert.Throws<RulePackException>(() => Reader(other).Read(bytes)).Error);
        Assert.Equal(RulePackError.UnknownSignatureKey, Assert.Throws<RulePackException>(() => Reader(key, 8).Read(bytes)).Error);
        // The production reader holds no key for id 7.
        Assert.Equal(RulePackError.UnknownSignatureKey, Assert.Throws<RulePackException>(() => RulePackReader.Production.Read(bytes)).Error);
        // Dropping the last byte is reported as Truncated.
        Assert.Equal(RulePackError.Truncated, Assert.Throws<RulePackException>(() => Reader(key).Read(bytes.Take(bytes.Length - 1).ToArray())).Error);
    }

    [Fact]
    public void WriterRefusesContentThatFailsValidation()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var writer = new RulePackWriter(Ring);

        // The nested quantifier (a+)+$ is refused as InvalidRule, and a badly formed id and a
        // repeated id are refused with their own messages.
        var ex = Assert.Throws<RulePackException>(() => writer.Write(Header(), Content(Rule(pattern: "(a+)+$")), key, 7));
        Assert.Equal(RulePackError.InvalidRule, ex.Error);
        Assert.Contains("災難性回溯", ex.Message);
        Assert.Contains("編號格式", Assert.Throws<RulePackException>(() => writer.Write(Header(), Content(Rule(id: "RULE-1")), key, 7)).Message);
        Assert.Contains("編號重複", Assert.Throws<RulePackException>(() => writer.Write(Header(), Content(Rule(), Rule()), key, 7)).Message);
        // The last argument picks encryption key 9, which the ring lacks.
        Assert.Equal(RulePackError.UnknownEncryptionKey,
            Assert.Throws<RulePackException>(() => writer.Write(Header(), Content(Rule()), key, 7, 9)).Error);
    }
}
