/*
 * Exercises the physics gun through host script lines that hold G to grab and add Scroll, R with
 * MouseX, Mouse0 or Mouse1. It checks what a held prop or enemy does: the hold point, the body and
 * navigation state, throw velocity, freezing, and restoring on release. It also checks which hit
 * objects are skipped or moved through their root, that the beam and box are shown and reused, and
 * that a disabled gun or lost camera ends a hold.
 */
using System.Linq;
using GrannyGModPhysics;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using Object = UnityEngine.Object;

public class PhysGunTests : HostTest
{
    private static GameObject Box(string name, Vector3 position, Transform parent = null)
    {
        var box = GameObject.CreatePrimitive(PrimitiveType.Cube);
        box.name = name;
        // Parenting comes before positioning, so the assigned world position holds whatever the
        // parent's transform is.
        box.transform.SetParent(parent);
        box.transform.position = position;
        return box;
    }

    [Fact]
    public void GrabHoldScrollRotateAndLetGoOfAProp()
    {
        Rigidbody crate = _host.Crate;
        Run("20 G");
        Assert.False(crate.useGravity);
        Assert.Equal(8f, crate.drag);
        Near(new Vector3(0f, 1.6f, 5.5f), crate.position);

        // Scrolling while holding pushes the hold point out from z 5.5 to 14.
        Run("20 G Scroll=0.5");
        Near(new Vector3(0f, 1.6f, 14f), crate.position);

        // Rotating with R disables the player controller so the mouse turns the prop instead of
        // the view.
        Run("20 G R MouseX=1");
        Assert.False(_host.Player.enabled);
        Assert.InRange(crate.transform.eulerAngles.y, 260f, 285f);

        Run("1");
        Assert.True(crate.useGravity);
        Assert.Equal(0f, crate.drag);
        Assert.True(_host.Player.enabled);
    }

    [Fact]
    public void GrabHoldAndLetGoOfAnEnemy()
    {
        // The tilt and the disabled animator are set up front, so the release can show that the
        // tilt is removed and the animator is left as it was.
        _host.Granny.rotation = Quaternion.Euler(20f, 90f, 10f);
        _host.Animator.enabled = false;
        Run("turn 90", "10 G");
        Assert.False(_host.Agent.enabled);
        Near(new Vector3(5.6f, 0.7f, 0f), _host.Granny.position, 0.3f);
        Vector3 held = _host.Granny.position;
        Run("1 G");
        // A further step with G still down keeps the enemy exactly where it was held.
        Assert.Equal(held, _host.Granny.position);

        Run("5");
        Assert.True(_host.Agent.enabled);
        Assert.False(_host.Animator.enabled);
        Near(new Vector3(0f, 90f, 0f), _host.Granny.eulerAngles, 0.1f);
    }

    [Fact]
    public void ThrowAPropAndAnEnemy()
    {
        Run("20 G", "1 G Mouse0");
        // Mouse0 throws with an exact velocity of 28 along the view, and holding G afterwards does
        // not grab the crate again.
        Assert.Equal(new Vector3(0f, 0f, 28f), _host.Crate.velocity);
        Run("5 G");
        Assert.Equal(28f, _host.Crate.velocity.z);
        Assert.True(_host.Crate.useGravity);

        // A thrown enemy stays without its agent while flying, then gets its agent and animator
        // back after landing time.
        Run("1", "turn 90", "10 G", "1 G Mouse0", "10 G");
        Assert.False(_host.Agent.enabled);
        Assert.True(_host.Granny.position.x > 8f);
        Run("30");
        Assert.True(_host.Agent.enabled);
        Assert.True(_host.Animator.enabled);
        Assert.True(_host.Granny.position.x > 15f);
    }

    [Fact]
    public void FreezeAndUnfreezeAPropAndAnEnemy()
    {
        // Mouse1 makes the prop kinematic with zero velocity at the hold point, and grabbing it
        // again unfreezes it into a normal hold without gravity.
        Run("20 G", "1 G Mouse1", "10 G");
        Assert.True(_host.Crate.isKinematic);
        Assert.Equal(Vector3.zero, _host.Crate.velocity);
        Near(new Vector3(0f, 1.6f, 5.5f), _host.Crate.position);
        Run("1", "10 G");
        Assert.False(_host.Crate.isKinematic);
        Assert.False(_host.Crate.useGravity);

        Run("1", "turn 90", "10 G", "1 G Mouse1");
        Vector3 frozen = _host.Granny.position;
        // The frozen enemy is moved away externally, and the next step puts it back at its frozen
        // position.
        _host.Granny.position = Vector3.zero;
        Run("1");
        Assert.Equal(frozen, _host.Granny.position);
        Assert.False(_host.Agent.enabled);
        Run("10 G", "5");
        Assert.True(_host.Agent.enabled);
    }

    [Fact]
    public void BeamAndBoxShowWhileHoldingAndAreReused()
    {
        Run("10 G");
        Assert.EndsWith("Visuals beam=shown box=shown", _host.State());
        // The highlight box is built from 12 edge objects, one per edge of a cube, all parented to
        // the box.
        var edges = Object.FindObjectsOfType(typeof(Transform)).Cast<Transform>().Where(t => t.name.StartsWith("Edge_")).ToArray();
        Assert.Equal(12, edges.Length);
        Assert.All(edges, e => Assert.Equal("PhysGunHighlightBox", e.parent.name));

        Run("1");
        Assert.EndsWith("Visuals beam=hidden box=hidden", _host.State());
        Run("10 G");
        // A second grab reuses the beam object instead of creating another.
        Assert.Single(Object.FindObjectsOfType(typeof(Transform)).Cast<Transform>(), t => t.name == "PhysGunBeamCube");
        Assert.EndsWith("Visuals beam=shown box=shown", _host.State());
    }

    [Fact]
    public void EnemyRootRules()
    {
        // Each case destroys its box afterwards so the next box is the one in front of the camera.
        var door = Box("KitchenDoor", new Vector3(0f, 1.6f, 3f)).AddComponent<Animator>();
        Run("5 G");
        Assert.True(door.enabled);
        Run("1");
        Object.Destroy(door.gameObject);

        var useful = new GameObject("UsefulObjects");
        // An agent under UsefulObjects stays enabled, and the UsefulObjects root is not moved.
        var agent = Box("Chair", new Vector3(0f, 1.6f, 3f), useful.transform).AddComponent<NavMeshAgent>();
        Run("5 G");
        Assert.True(agent.enabled);
        Assert.Equal(Vector3.zero, useful.transform.position);
        Run("1");
        Object.Destroy(useful);

        var spider = new GameObject("Spider");
        // A child without its own components is grabbed through its Spider root, which is what
        // gets moved to the hold point.
        Box("Leg", new Vector3(0f, 1.6f, 3f), spider.transform);
        Run("5 G");
        Near(new Vector3(0f, 0.7f, 2.5f), spider.transform.position);
    }

    [Fact]
    public void SkipsTriggersAndHouseBodiesButFreesOtherKinematicBodies()
    {
        // The trigger, the shelf and the bucket sit one behind another along the view. The bucket
        // ending up held shows that the trigger and the House body were passed over and left
        // kinematic.
        var trigger = Box("Trigger", new Vector3(0f, 1.6f, 2f));
        ((Collider)trigger.GetComponent(typeof(Collider))).isTrigger = true;
        var trapped = trigger.AddComponent<Rigidbody>();
        trapped.isKinematic = true;
        var house = new GameObject("House");
        var fixedBody = Box("Shelf", new Vector3(0f, 1.6f, 3f), house.transform).AddComponent<Rigidbody>();
        fixedBody.isKinematic = true;
        var loose = Box("Bucket", new Vector3(0f, 1.6f, 4f)).AddComponent<Rigidbody>();
        loose.isKinematic = true;

        Run("2 G");
        Assert.True(trapped.isKinematic);
        Assert.True(fixedBody.isKinematic);
        Assert.False(loose.isKinematic);
        Assert.False(loose.useGravity);
    }

    [Fact]
    public void AFrozenEnemyThatIsDestroyedDropsOut()
    {
        Run("turn 90", "10 G", "1 G Mouse1");
        Object.Destroy(_host.Granny.gameObject);
        // The test only requires these steps to run without throwing once the frozen enemy is
        // gone.
        Run("2");
    }

    [Fact]
    public void DisabledGunTakesNoInput()
    {
        GrannyBhop.PhysGunEnabled = false;
        Run("20 G");
        Assert.True(_host.Crate.useGravity);
        // With the gun disabled, the crate keeps its gravity and no beam or box is ever created.
        Assert.EndsWith("Visuals beam=none box=none", _host.State());
    }

    [Fact]
    public void ALostCameraLetsGo()
    {
        Run("10 G");
        // Disabling the camera mid-hold makes the next step release the crate.
        _host.Camera.enabled = false;
        Run("1 G");
        Assert.True(_host.Crate.useGravity);
    }
}
