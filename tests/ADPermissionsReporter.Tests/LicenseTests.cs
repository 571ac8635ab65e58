/*
 * Tests LicenseHelper in two ways: against the stub licence server, and against licence data
 * stored directly as a JSON setting. Paid and free registration must both come back refused with
 * the stub's message and leave nothing stored. Stored data must be read with trial expiry applied,
 * while other modes keep their mode and end date.
 */
using ADPermissionsReporter.Models;
using ADPermissionsReporter.Utils;
using ServerStub;
using System.Text.Json;
using Xunit;

namespace ADPermissionsReporter.Tests;

/// <summary>
/// Places the class in the xUnit collection named by StubServerCollection, so it does not run in
/// parallel with other tests in that collection.
/// </summary>
[Collection(StubServerCollection.Name)]
public class LicenseTests
{
    [Fact]
    public void RegistrationIsRefusedAndStoresNothing()
    {
        using var program = new TestProgram();
        var license = program.Get<LicenseHelper>();

        // Both registration paths must return the stub's RefusalMessage, which shows that each
        // request reached the stub.
        foreach (var result in new[] { license.RegisterLicense("ANY-KEY"), license.RegisterFree() })
        {
            Assert.False(result.Ok);
            Assert.Equal(StubServer.RefusalMessage, result.Message);
        }
        Assert.False(license.GetLicenseInfo().HaveLicenseData);
    }

    [Fact]
    public void StoredLicenceReadsByItsRules()
    {
        using var program = new TestProgram();
        var license = program.Get<LicenseHelper>();
        Assert.False(license.GetLicenseInfo().HaveLicenseData);

        // One settings row is added once and its Value is rewritten before each read; SaveChanges
        // in Read inserts the row on the first call and updates it afterwards.
        var row = new UserSetting { Id = UserSetting.Option.LicenseData };
        program.Db.UserSettings.Add(row);
        LicenseInfo Read(LicenseInfo.LicenseMode mode, DateTime end)
        {
            row.Value = JsonSerializer.Serialize(new LicenseInfo { Mode = mode, LicenseEndDate = end });
            program.Db.SaveChanges();
            return license.GetLicenseInfo();
        }

        // A trial that ended yesterday still counts as licence data but reads as Expired, while
        // one ending tomorrow stays Trial.
        var expired = Read(LicenseInfo.LicenseMode.Trial, DateTime.Now.AddDays(-1));
        Assert.True(expired.HaveLicenseData);
        Assert.Equal(LicenseInfo.LicenseMode.Expired, expired.Mode);
        Assert.Equal(LicenseInfo.LicenseMode.Trial, Read(LicenseInfo.LicenseMode.Trial, DateTime.Now.AddDays(1)).Mode);

        // Only a Trial expires: a Pro licence keeps its (past) end date and its mode.
        var end = new DateTime(2020, 1, 31);
        var pro = Read(LicenseInfo.LicenseMode.Pro, end);
        Assert.True(pro.HaveLicenseEndData);
        Assert.Equal(LicenseInfo.LicenseMode.Pro, pro.Mode);
        Assert.Equal(end, pro.LicenseEndDate);
    }
}
