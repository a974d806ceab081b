/*
 * Signs v2 license codes with a fresh P-256 key under key id 9, then checks decoding, the
 * registration checks and the feature switches that follow from a license. Sign builds the license
 * data for this machine's code. Info turns decoded data into the LicenseInfo that the feature
 * checks take, valid only when the runtime check passes for the given day.
 */
using System.Security.Cryptography;
using EvnoRio;
using EvnoRio.Licensing;

public class LicenseTests
{
    /// <summary>
    /// Every code starts yesterday, carries major version 2 and holds only a hash of the machine
    /// code; a null expire is the perpetual case in the tests below.
    /// </summary>
    private static string Sign(ECDsa key, byte keyId, string machineCode, DateTime? expire) => LicenseV2.Create(new LicenseV2Data
    {
        KeyId = keyId, MajorVersion = 2, ProductSN = "ZE-TEST-01", MachineHash = LicenseV2.HashMachineCode(machineCode),
        StartDate = DateTime.Today.AddDays(-1), ExpireDate = expire,
    }, key);

    private static LicenseInfo Info(LicenseV2Data data, DateTime today) => new()
    {
        IsValid = LicenseV2.CheckForRuntime(data, today, 2).IsOk,
        IsPerpetual = data.IsPerpetual,
        ProductSN = data.ProductSN,
    };

    [Fact]
    public void CodeSignedByHandedInKey_IsAccepted_TamperedOrUnknownRefused()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string pub = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        // The key resolver knows only id 9; any other id gets null.
        Func<byte, string?> keys = id => id == 9 ? pub : null;
        string machine = MachineCodeV2.GetMachineCode(); // under Mono: WMI throws, the readers fall back
        Assert.True(MachineCodeV2.IsV2Format(machine));
        string code = Sign(key, 9, machine, DateTime.Today.AddYears(1));

        var ok = LicenseV2.Decode(code, keys);
        Assert.Equal(LicenseV2Status.Ok, ok.Status);
        Assert.Equal("ZE-TEST-01", ok.Data!.ProductSN);
        // Surrounding spaces and lower case in the serial number must still pass.
        Assert.True(LicenseV2.CheckForRegistration(ok.Data, " ze-test-01 ", machine, DateTime.Today, 2).IsOk);
        // A code composed from a MAC address alone stands for another machine, so the hash inside
        // the license no longer matches.
        Assert.Equal(LicenseV2Status.MachineMismatch,
            LicenseV2.CheckForRegistration(ok.Data, "ZE-TEST-01", MachineCodeV2.Compose(null, null, "00-1A-2B-3C-4D-5E"), DateTime.Today, 2).Status);

        // One Base32 character of the signature changed: the signature check itself refuses it.
        int i = code.LastIndexOf('-') - 2;
        string tampered = code.Substring(0, i) + (code[i] == 'A' ? 'B' : 'A') + code.Substring(i + 1);
        Assert.Equal(LicenseV2Status.BadSignature, LicenseV2.Decode(tampered, keys).Status);
        Assert.Equal(LicenseV2Status.UnknownKey, LicenseV2.Decode(code).Status); // the product's table has no key 9
    }

    [Fact]
    public void Features_OpenForSubscription_Only()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string pub = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        string machine = MachineCodeV2.GetMachineCode();
        LicenseInfo Decoded(DateTime? expire, DateTime today) => Info(LicenseV2.Decode(Sign(key, 9, machine, expire), _ => pub).Data!, today);
        var subscription = Decoded(DateTime.Today.AddYears(1), DateTime.Today);
        var perpetual = Decoded(null, DateTime.Today);
        // Expires today but is checked as of tomorrow, so the runtime check fails and IsValid is
        // false.
        var expired = Decoded(DateTime.Today, DateTime.Today.AddDays(1));

        Assert.True(LicenseFeatures.RulePackEnabled(subscription) && LicenseFeatures.CentralSyncEnabled(subscription)
            && LicenseFeatures.DbKeywordResultViewEnabled(subscription));
        // Null means a subscription has no limit on targets; the other kinds are held to 1.
        Assert.Null(LicenseFeatures.DbKeywordTargetLimit(subscription));
        Assert.Equal("訂閱", LicenseFeatures.LicenseKindText(subscription));

        Assert.True(LicenseFeatures.WebLogEnabled(perpetual));
        Assert.False(LicenseFeatures.RulePackEnabled(perpetual) || LicenseFeatures.CentralSyncEnabled(perpetual));
        Assert.Equal(1, LicenseFeatures.DbKeywordTargetLimit(perpetual));
        Assert.Equal("買斷", LicenseFeatures.LicenseKindText(perpetual));

        // A null LicenseInfo, as when nothing is registered, must behave exactly like the expired
        // one.
        foreach (var none in new[] { expired, null })
        {
            Assert.False(LicenseFeatures.RulePackEnabled(none) || LicenseFeatures.CentralSyncEnabled(none)
                || LicenseFeatures.DbKeywordResultViewEnabled(none) || LicenseFeatures.WebLogEnabled(none));
            Assert.Equal(1, LicenseFeatures.DbKeywordTargetLimit(none));
            Assert.Equal("授權無效或尚未註冊", LicenseFeatures.LicenseKindText(none));
        }
    }
}
