/*
 * Tests the services that talk to a remote server (update check, account login and the charge
 * gate, center error handling, wallpapers) against a StandIn server. The StandIn constructor
 * points the three address environment variables at that server. Each test opens its own StandIn
 * in a using, so the server and its releases and wallpaper folders last only for that test. The
 * charge test logs in with a JWT from the server's CreateUser and logs out in finally, so the
 * login ends even when an assertion fails.
 */
using SelneRia.Services;
using Xunit;

namespace SelneRia.Tests;

/// <summary>Update prompt, account and charge gate, wallpapers: the app's services against the stand-in.</summary>
public class OutsideServerTests
{
    [Fact]
    public async Task UpdateCheck_FindsNewerPackageAndDownloadsIt_NothingWhenNotNewer()
    {
        using var stand = new StandIn();
        var updates = new UpdateService();
        // With an empty releases folder there is no update to offer.
        Assert.Null(await updates.CheckForUpdatesAsync());

        // A 1.0.0 package is not counted as newer, so the check still returns null.
        File.WriteAllText(Path.Combine(stand.Releases, "SelneRia-1.0.0.zip"), "same");
        Assert.Null(await updates.CheckForUpdatesAsync());

        File.WriteAllText(Path.Combine(stand.Releases, "SelneRia-1.2.0.zip"), "package");
        // Once 1.2.0 is present, the check returns it with Version "1.2.0".
        var info = await updates.CheckForUpdatesAsync();
        Assert.NotNull(info);
        Assert.Equal("1.2.0", info.Version);

        // The download is saved under the package's own file name, with the same content as the
        // file on the server.
        var saved = await updates.DownloadUpdateAsync(info, TestEnvironment.NewDir("downloads"));
        Assert.Equal("SelneRia-1.2.0.zip", Path.GetFileName(saved));
        Assert.Equal("package", File.ReadAllText(saved));
    }

    [Fact]
    public async Task ChargeGuard_NeedsLogin_ThenFreeChargeAndInsufficient_AndConsumeTakesCoins()
    {
        using var stand = new StandIn();
        var center = new WelbenoCenterService();
        var account = new WelbenoAccountService(center);
        var guard = new ChargeGuard(account);
        try
        {
            // Before any login the guard asks for one and refuses use.
            var d = await guard.CheckAsync("disk_scan", "大文件扫描");
            Assert.True(d.NeedLogin);
            Assert.False(d.CanUse);

            var token = stand.Server.CreateUser("tester", "测试", 10,
                ("free_op", 5, 0, 2, true), ("paid_op", 1, 1, 10, true),
                ("dear_op", 0, 0, 50, true), ("off_op", 0, 0, 50, false));
            // A malformed token makes login return false instead of throwing.
            Assert.False(await account.LoginByJwtAsync("not-a-token"));
            Assert.True(await account.LoginByJwtAsync(token));
            // The balance of 10 given to CreateUser is read back after login.
            Assert.Equal(10, account.Balance);

            d = await guard.CheckAsync("free_op", "免费");
            Assert.True(d.CanUse && d.Free && !d.NeedCharge);
            // off_op is treated as free and usable.
            d = await guard.CheckAsync("off_op", "已关闭");
            Assert.True(d.CanUse && d.Free);
            d = await guard.CheckAsync("paid_op", "收费");
            // A price equal to the whole balance can still be paid.
            Assert.True(d.CanUse && d.NeedCharge);
            // Price is the 10 set for paid_op.
            Assert.Equal(10, d.Price);
            // dear_op costs more than the balance, so it is marked insufficient and cannot be
            // used.
            d = await guard.CheckAsync("dear_op", "太贵");
            Assert.True(d.Insufficient && !d.CanUse);

            // Both calls return 0. Paying paid_op's price of 10 empties the balance, and free_op
            // takes no coins.
            Assert.Equal(0, await guard.ConsumeAsync("paid_op", "ref-1", "收费"));
            Assert.Equal(0, await guard.ConsumeAsync("free_op", "ref-2", "免费"));
            // With the balance at 0, consuming dear_op fails at the server and arrives as
            // WelbenoCenterException.
            await Assert.ThrowsAsync<WelbenoCenterException>(() => guard.ConsumeAsync("dear_op", "ref-3", "太贵"));
            Assert.Equal(0, account.Balance);
            // The free operation's quota records one use.
            Assert.Equal(1, account.QuotaFor("free_op")!.Used);
        }
        finally { account.Logout(); }
    }

    [Fact]
    public async Task CenterErrorResponse_BecomesExceptionWithStatusAndMessage()
    {
        using var stand = new StandIn();
        // A path the server does not know yields a 404, carried on the exception together with the
        // path in its message.
        var ex = await Assert.ThrowsAsync<WelbenoCenterException>(() => new WelbenoCenterService().PostAsync("no/such", new { }));
        Assert.Equal(404, ex.StatusCode);
        Assert.Contains("no/such", ex.Message);
    }

    [Fact]
    public async Task Wallpapers_CategoriesAndListFromFolder_DownloadKeptBeforeSetting()
    {
        using var stand = new StandIn();
        // Each folder under Wallpapers is a category. One holds an image and a text file, and the
        // other is empty.
        var dir = Directory.CreateDirectory(Path.Combine(stand.Wallpapers, "风景")).FullName;
        File.WriteAllBytes(Path.Combine(dir, "lake.png"), new byte[] { 1, 2, 3 });
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "not an image");
        Directory.CreateDirectory(Path.Combine(stand.Wallpapers, "简约"));

        var service = new WallpaperService();
        var cats = await service.GetCategoriesAsync();
        // Both folders are listed, the empty one included. The names are sorted before comparing,
        // so listing order does not matter.
        Assert.Equal(new[] { "简约", "风景" }, cats.Select(c => c.Name).Order());

        var list = await service.GetWallpapersAsync("风景");
        // notes.txt is left out, so only lake.png is listed. It has not been downloaded, so
        // LocalPath is empty.
        var lake = Assert.Single(list);
        Assert.Equal("", lake.LocalPath);

        // Setting the desktop wallpaper needs Windows; the download must be complete before that call.
        try { await service.DownloadAndSetAsync(lake.Url, "lake.png"); }
        catch (DllNotFoundException) { }
        // Listing the category again finds the saved file, and its bytes match the server's.
        var again = Assert.Single(await service.GetWallpapersAsync("风景"));
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(again.LocalPath));
    }
}
