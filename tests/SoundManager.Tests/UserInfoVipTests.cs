/*
 * Checks UserInfo.isVip, which holds only when both times are set, now lies between them, and the
 * VIP state is not paused.
 */
using Protocol;

namespace SoundManager.Tests;

public class UserInfoVipTests
{
    private static UserInfo User(DateTime? start, DateTime? expiry, bool paused = false) =>
        new() { vipStartTime = start, vipExpirationTime = expiry, isVipPaused = paused };

    [Fact]
    public void IsVipOnlyInsideAnUnpausedWindow()
    {
        var now = DateTime.UtcNow;
        Assert.True(User(now.AddDays(-1), now.AddDays(1)).isVip);
        Assert.False(User(now.AddDays(-1), now.AddDays(1), paused: true).isVip);
        // A missing start or a missing expiry each rule out VIP.
        Assert.False(User(null, now.AddDays(1)).isVip);
        Assert.False(User(now.AddDays(-1), null).isVip);
        // A window wholly past or wholly future is not VIP.
        Assert.False(User(now.AddDays(-10), now.AddDays(-1)).isVip);
        Assert.False(User(now.AddDays(1), now.AddDays(10)).isVip);
    }
}
