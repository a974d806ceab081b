/*
 * Checks that activation codes which fail to decode come back with a matching status and message,
 * and that the dashboard still opens, unlicensed, when the registry holds such a code. Forged
 * builds every bad code the same way: valid data for this machine, signed by a throwaway key, so
 * only the key id or the text itself differs between cases. The dashboard test saves the registry
 * value it overwrites and puts it back in finally, leaving the machine as it found it.
 */
using System.Reflection;
using System.Security.Cryptography;
using EvnoRio.Licensing;
using Microsoft.Win32;
using ZoneEye;

public class RegistrationTests
{
    // A code signed by a key the product does not hold, under the given key id (1 is the product's).
    private static string Forged(byte keyId)
    {
        // A fresh P-256 key is made on every call, so the signature can never check out against
        // any key the product holds.
        using var foreign = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return LicenseV2.Create(new LicenseV2Data
        {
            KeyId = keyId, MajorVersion = 2, ProductSN = "ZE-TEST-01", StartDate = DateTime.Today,
            MachineHash = LicenseV2.HashMachineCode(MachineCodeV2.GetMachineCode()),
        }, foreign);
    }

    [Fact]
    public void BadCodes_AreRefusedWithTheirMessages()
    {
        string forged = Forged(1);
        // Key id 7 is expected to fail with UnknownKey rather than BadSignature, so the test
        // expects the key id to be looked up before any signature is checked.
        string unknownKey = Forged(7);

        Assert.False(LicenseV2.IsV2Format("ZF-1234-5678"));
        // Replacing index 8 with one character keeps the length unchanged, so only the alphabet
        // check has reason to fail.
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

    [Fact]
    public void Dashboard_WithAnUnverifiableRegisteredCode_LoadsUnlicensed()
    {
        TestDb.Create();
        // The test writes under HKLM in the 32-bit view, so it must run with rights to write
        // there.
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
        using var key = hklm.CreateSubKey(@"SOFTWARE\PrinoRen\ZoneEye");
        // Kept so the finally block can restore whatever code was registered before the test.
        object earlier = key.GetValue("LKey");
        key.SetValue("LKey", Forged(1)); // where registration stores the code
        try
        {
            using var monitor = new YMonitor();
            monitor.Show(); // raises Load
            Assert.False(monitor.IsDisposed); // a Load that throws closes the form
            Assert.Contains("啟動碼驗證失敗", monitor.Controls["LicenseInfo"].Text);
            // The licence flag is private, so it is read through reflection.
            Assert.False((bool)typeof(YMonitor).GetField("isLicensed", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(monitor));
        }
        finally
        {
            // Passing false stops DeleteValue from throwing when no earlier value existed.
            if (earlier == null) key.DeleteValue("LKey", false); else key.SetValue("LKey", earlier);
        }
    }
}
