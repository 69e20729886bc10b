/*
 * The service's reads of the loaded users' hives against the stand-in registry: the hive of a
 * cloud directory account (a profile SID starting S-1-12-1-) is read like a local account's, for a
 * registration that stands in front of CalneTo's host and for a browser registered for that user.
 */
using CalneTo.Core.Extension;
using CalneTo.Service.Windows;
using Xunit;

namespace CalneTo.Tests.Service;

// The readers are marked for Windows; here they run on the stand-in registry compiled into the service.
#pragma warning disable CA1416
public sealed class UserHivesTests
{
    [Fact]
    public void ACloudAccountsHiveIsReadLikeALocalAccounts()
    {
        const string sid = "S-1-12-1-1111111111-2222222222-3333333333-4444444444";
        string browser = Path.Combine(Path.GetTempPath(), "cloud-browser.exe");
        using (var hive = CalneTo.Service.Registry.Users.CreateSubKey(sid))
        {
            // A registration whose manifest is gone stands in front of the host.
            hive.CreateSubKey(NativeHostRegistration.UserKeys[0]).SetValue(null, Path.Combine(Path.GetTempPath(), "gone.json"));
            hive.CreateSubKey(@"SOFTWARE\Clients\StartMenuInternet\Cloud\shell\open\command").SetValue(null, $"\"{browser}\"");
        }
        try
        {
            Assert.Equal([LockedBrowser.Chrome, LockedBrowser.Brave], NativeHostKeys.Shadowed().Order());
            Assert.Contains(browser, BrowserWatch.Registered());
        }
        finally { CalneTo.Service.Registry.Users.DeleteSubKeyTree(sid, false); }
    }
}
