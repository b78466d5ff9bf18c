/*
 * Drives the bunny-hop mode through the host's scripted steps and checks the controller's speed
 * fields. It covers the scaled baseline while the mode is on, the per-hop bonus and how it drains,
 * the cap, the extra gravity while airborne, and the return to the original values when the mode
 * is off or blocked. The speed tuple is (forward, backward, sidestep, jump).
 */
using System;
using GrannyGModPhysics;
using Il2Cpp;
using Xunit;

public class BhopTests : HostTest
{
    [Fact]
    public void HopsBuildSpeedThatDrainsWithSpaceUp()
    {
        Run("5");
        Assert.Equal((5f, 3f, 4f, 4f), Speeds());
        // With the mode on, forward and backward become 0.9 of 5 and 3, and jump rises to 7.5.
        Run("bhop on", "5");
        Assert.Equal(4.5f, _host.Player.forwardSpeed, 3);
        Assert.Equal(2.7f, _host.Player.backwardSpeed, 3);
        Assert.Equal(7.5f, _host.Player.jumpSpeed);

        Run("100 Space Vertical=1");
        float forward = _host.Player.forwardSpeed;
        // The hop count comes back out of the speed, since each hop adds 0.55. A forward speed of
        // 5.6 gives (5.6 - 4.5) / 0.55 = 2 hops, and rounding absorbs float error.
        int hops = (int)MathF.Round((forward - 4.5f) / 0.55f);
        Assert.True(hops >= 2, $"forward speed {forward}");
        Assert.Equal(4.5f + 0.55f * hops, forward, 3);
        Assert.True(_host.Player.transform.position.z > 5f);

        Run("5");
        // Five steps without input take 0.4 off the bonus, and sixty steps bring it back down to
        // the 4.5 base.
        Assert.Equal(forward - 0.4f, _host.Player.forwardSpeed, 3);
        Run("60");
        Assert.Equal(4.5f, _host.Player.forwardSpeed, 3);
        Run("bhop off", "1");
        Assert.Equal((5f, 3f, 4f, 4f), Speeds());
    }

    [Fact]
    public void TheBonusIsCappedAndNeedsMovementKeys()
    {
        // Hopping with no movement axis earns no bonus, while 600 hopping steps forward reach the
        // MaxSpeed cap exactly.
        Run("bhop on", "100 Space");
        Assert.Equal(4.5f, _host.Player.forwardSpeed, 3);
        Run("600 Space Vertical=1");
        Assert.Equal(GrannyBhop.MaxSpeed, _host.Player.forwardSpeed, 3);
    }

    [Fact]
    public void ExtraGravityOnlyWhileAirborne()
    {
        Run("bhop on", "5");
        Assert.Equal(0f, _host.Player.velocity.y);
        Run("1 Space");
        float takeoff = _host.Player.velocity.y;
        Assert.True(takeoff > 0f);
        Run("1");
        // One step lowers vertical speed by exactly Gravity times 0.02, the step length this
        // assertion assumes.
        Assert.Equal(takeoff - GrannyBhop.Gravity * 0.02f, _host.Player.velocity.y, 3);
    }

    [Fact]
    public void CrouchCrawlAndFreezeRestoreTheOriginals()
    {
        var crawl = (playerCrawl)_host.Player.gameObject.GetComponent(typeof(playerCrawl));
        var freeze = (PlayerFreeze)_host.Player.gameObject.GetComponent(typeof(PlayerFreeze));
        Action[] blocks =
        {
            () => _host.Player.playerCrouch = true,
            () => crawl.PlayerHukarSig = true,
            () => crawl.playerIsStuck = true,
            () => freeze.freezeON = true,
        };
        Run("bhop on");
        foreach (Action block in blocks)
        {
            block();
            Run("1");
            Assert.Equal((5f, 3f, 4f, 4f), Speeds());
            // All four flags are cleared together, so each case starts unblocked and the next step
            // shows the bhop jump speed again.
            _host.Player.playerCrouch = crawl.PlayerHukarSig = crawl.playerIsStuck = freeze.freezeON = false;
            Run("1");
            Assert.Equal(7.5f, _host.Player.jumpSpeed);
        }
        // freezeON is not treated as a block while freezeOFF is also set, so the bhop jump speed
        // stays.
        freeze.freezeON = freeze.freezeOFF = true;
        Run("1");
        Assert.Equal(7.5f, _host.Player.jumpSpeed);
    }
}
