/*
 * Tests password login against the settings store. Login starts with the factory password; after a
 * first-login change only the new password works. A later ChangePwd with the same password stores
 * a different hash. SettingRepository reports whether a given hash is the factory default.
 */
using EvnoRio.DataAccess;
using ZoneEye.Module.Repositories;
using LoginRule = ZoneEye.Module.Utility;

public class LoginTests
{
    private const string FactoryPassword = "ZoneEye@Admin1";

    [Fact]
    public void FactoryPassword_LogsIn_AndFirstPasswordChangeReplacesIt()
    {
        TestDb.Create();
        // This must be set before the first IsLoginSuccess call.
        LoginRule.ConnString = EvnoRio.Utility.ConnectionString; // read once at start in the program
        var repo = new SettingRepository(DatabaseFactory.CreateDatabaseProvider(EvnoRio.Utility.DatabaseType, EvnoRio.Utility.ConnectionString), EvnoRio.Utility.DatabaseType);

        Assert.False(LoginRule.IsLoginSuccess("wrong-password", out _));
        // A blank password fails, and its out hash is the empty string.
        Assert.False(LoginRule.IsLoginSuccess("  ", out string blankHash));
        Assert.Equal("", blankHash);
        Assert.True(LoginRule.IsLoginSuccess(FactoryPassword, out string factoryHash));
        Assert.True(repo.IsFactoryDefaultPassword(factoryHash));

        // Both change methods receive the hash of the current password, which IsLoginSuccess
        // returned.
        repo.ChangePwdFirstLogin("N3w-Strong!Pass", factoryHash);

        Assert.False(LoginRule.IsLoginSuccess(FactoryPassword, out _));
        Assert.True(LoginRule.IsLoginSuccess("N3w-Strong!Pass", out string newHash));
        Assert.False(repo.IsFactoryDefaultPassword(newHash));
        // The new password is kept salted: not as its bare SHA-256, and not the same twice.
        Assert.NotEqual(EvnoRio.Utility.HashDataWithSHA256("N3w-Strong!Pass"), newHash);
        repo.ChangePwd("N3w-Strong!Pass", newHash);
        Assert.True(LoginRule.IsLoginSuccess("N3w-Strong!Pass", out string againHash));
        Assert.NotEqual(newHash, againHash);
    }
}
