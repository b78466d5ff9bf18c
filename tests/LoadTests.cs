/*
 * Checks that loading patches the controller, so BhopEnabled set directly takes effect without the
 * bhop command. Also checks that the gun still grabs and draws after a scene change, and that
 * unloading restores the original speeds at once and for later steps.
 */
using GrannyGModPhysics;
using Xunit;

public class LoadTests : HostTest
{
    [Fact]
    public void LoadPatchesTheControllersFixedUpdate()
    {
        GrannyBhop.BhopEnabled = true;
        Run("1");
        Assert.Equal(GrannyBhop.JumpForce, _host.Player.jumpSpeed);
    }

    [Fact]
    public void SceneChangeDropsTheOldSceneAndUnloadRemovesThePatches()
    {
        GrannyBhop.BhopEnabled = true;
        Run("20 G", "scene", "20 G");
        Assert.False(_host.Crate.useGravity);
        Assert.EndsWith("Visuals beam=shown box=shown", _host.State());
        Assert.Equal(4.5f, _host.Player.forwardSpeed, 3);

        _host.Mod.OnDeinitializeMelon();
        Assert.Equal((5f, 3f, 4f, 4f), Speeds());
        Run("1");
        Assert.Equal((5f, 3f, 4f, 4f), Speeds());
    }
}
