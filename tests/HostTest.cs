using System;
using GrannyGModPhysics;
using UnityEngine;
using Xunit;

// The tests share the engine's and the mod's static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A fresh scene and mod through the example host for each test; the mod's settings go back after it.</summary>
public abstract class HostTest : IDisposable
{
    protected readonly Host _host = new Host();

    public void Dispose()
    {
        _host.Mod.OnDeinitializeMelon();
        GrannyBhop.BhopEnabled = false;
        GrannyBhop.PhysGunEnabled = true;
    }

    protected void Run(params string[] lines)
    {
        foreach (string line in lines) _host.Run(line);
    }

    protected static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.05f) =>
        Assert.True((expected - actual).magnitude < tolerance, $"expected {expected}, got {actual}");

    /// <summary>The controller's forward, backward, sidestep and jump speeds.</summary>
    protected (float, float, float, float) Speeds() =>
        (_host.Player.forwardSpeed, _host.Player.backwardSpeed, _host.Player.sidestepSpeed, _host.Player.jumpSpeed);
}
