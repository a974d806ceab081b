using System.Security.Cryptography;
using EvnoRio.Licensing;

public class RegistrationTests
{
    [Fact]
    public void BadCodes_AreRefusedWithTheirMessages()
    {
        // A code signed by a key the product does not hold: under key id 1 (the product's) and under an unknown id.
        using var foreign = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        LicenseV2Data Data(byte id) => new()
        {
            KeyId = id, MajorVersion = 2, ProductSN = "ZE-TEST-01", StartDate = DateTime.Today,
            MachineHash = LicenseV2.HashMachineCode(MachineCodeV2.GetMachineCode()),
        };
        string forged = LicenseV2.Create(Data(1), foreign);
        string unknownKey = LicenseV2.Create(Data(7), foreign);

        Assert.False(LicenseV2.IsV2Format("ZF-1234-5678"));
        var mistyped = LicenseV2.Decode(forged.Substring(0, 8) + "0" + forged.Substring(9)); // 0 is not a Base32 letter
        Assert.Equal(LicenseV2Status.BadEncoding, mistyped.Status);
        Assert.Contains("不正確的字元", mistyped.Message);
        var bad = LicenseV2.Decode(forged);
        Assert.Equal(LicenseV2Status.BadSignature, bad.Status);
        Assert.Contains("啟動碼驗證失敗", bad.Message);
        var unknown = LicenseV2.Decode(unknownKey);
        Assert.Equal(LicenseV2Status.UnknownKey, unknown.Status);
        Assert.Contains("金鑰編號 7", unknown.Message);
    }
}
