// The example host: does the game's, the engine's and the loader's part for the mod. It builds the
// scene in code, loads the mod from its MelonInfo registration, runs frames from the commands on
// standard input and prints the state after each line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using GrannyGModPhysics;
using Il2Cpp;
using MelonLoader;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

public sealed class Host
{
    /// <summary>
    /// Maps the short axis names accepted on a command line to the names Input.GetAxis is asked
    /// for; an unknown short name throws KeyNotFoundException in Run, which Main reports as an
    /// unreadable line.
    /// </summary>
    private static readonly Dictionary<string, string> AxisNames = new Dictionary<string, string>
    {
        ["Horizontal"] = "Horizontal",
        ["Vertical"] = "Vertical",
        ["MouseX"] = "Mouse X",
        ["MouseY"] = "Mouse Y",
        ["Scroll"] = "Mouse ScrollWheel",
    };

    /// <summary>
    /// Instance of the class named by the MelonInfo attribute on the GrannyGModPhysics assembly,
    /// created once in the constructor and kept for every later callback.
    /// </summary>
    public readonly MelonMod Mod;
    public FPSControllerNEW Player;
    public Camera Camera;
    public Rigidbody Crate;
    public Transform Granny;
    public NavMeshAgent Agent;
    public Animator Animator;

    public Host()
    {
        // The scene is built before the mod is created, so its objects already exist when
        // OnInitializeMelon and then OnSceneWasLoaded run.
        Build();
        // If the assembly carries no MelonInfo attribute, info is null and the next line throws
        // NullReferenceException.
        var info = Assembly.Load("GrannyGModPhysics").GetCustomAttribute<MelonInfoAttribute>();
        Mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        Mod.OnInitializeMelon();
        Mod.OnSceneWasLoaded(0, "Scene");
    }

    public static void Main()
    {
        var host = new Host();
        string line;
        // Stops at end of input or at a line that trims to "quit"; in both cases
        // OnDeinitializeMelon runs once afterwards.
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            try
            {
                host.Run(line);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is KeyNotFoundException || e is OverflowException)
            {
                // Only parse and lookup errors land here: the line is reported on standard error,
                // no state is printed and reading goes on, while any other exception ends the
                // program.
                Console.Error.WriteLine($"cannot read '{line}': {e.Message}");
                continue;
            }
            Console.WriteLine(host.State());
        }
        host.Mod.OnDeinitializeMelon();
    }

    /// <summary>Destroys whatever scene there is and builds the example scene.</summary>
    public void Build()
    {
        // Only root objects are destroyed, because Destroy takes children with them; the true
        // argument includes inactive objects, so hidden ones go as well.
        foreach (Transform t in Object.FindObjectsOfType(typeof(Transform), true))
        {
            if (t.parent == null) Object.Destroy(t.gameObject);
        }

        var player = new GameObject("Player");
        Player = player.AddComponent<FPSControllerNEW>();
        Player.forwardSpeed = 5f;
        Player.backwardSpeed = 3f;
        Player.sidestepSpeed = 4f;
        Player.jumpSpeed = 4f;
        Player.inAirMultiplier = 0.5f;
        Player.canJump = true;
        // FixedUpdate calls character.Move each frame, so this must be set before the first frame
        // runs.
        Player.character = player.AddComponent<CharacterController>();
        player.AddComponent<playerCrawl>();
        player.AddComponent<PlayerFreeze>();

        var cam = new GameObject("PlayerCamera");
        cam.transform.SetParent(player.transform);
        // The player sits at the origin unrotated, so the camera ends up at eye height (0, 1.6,
        // 0).
        cam.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        Camera = cam.AddComponent<Camera>();

        var crate = GameObject.CreatePrimitive(PrimitiveType.Cube);
        crate.name = "Crate";
        // Level with the camera and 6 m along +z, the player's forward at start, so a ray straight
        // ahead from the camera first meets the crate's face at 5.5 m.
        crate.transform.position = new Vector3(0f, 1.6f, 6f);
        Crate = crate.AddComponent<Rigidbody>();

        var granny = new GameObject("Granny");
        granny.transform.position = new Vector3(6f, 0f, 0f);
        Granny = granny.transform;
        Agent = granny.AddComponent<NavMeshAgent>();
        Animator = granny.AddComponent<Animator>();
        // Granny's root has no collider; only this child body has one, a 0.8 x 2 x 0.8 box whose
        // centre at local y = 1 puts its bottom on the floor.
        var body = GameObject.CreatePrimitive(PrimitiveType.Cube);
        body.name = "Body";
        body.transform.SetParent(Granny);
        body.transform.localPosition = new Vector3(0f, 1f, 0f);
        body.transform.localScale = new Vector3(0.8f, 2f, 0.8f);
    }

    /// <summary>One frame of 0.02 s, called in the engine's order.</summary>
    public void Frame()
    {
        // Clocks advance before any callback, so the first frame already reads time = 0.02.
        Time.time += Time.deltaTime;
        Time.unscaledTime += Time.deltaTime;
        foreach (FPSControllerNEW c in Object.FindObjectsOfType(typeof(FPSControllerNEW)))
        {
            // Disabled controllers are skipped, and inactive objects are never found.
            if (c.enabled) c.FixedUpdate();
        }
        Mod.OnFixedUpdate();
        // The physics step comes after OnFixedUpdate, so a velocity the mod sets there moves its
        // body within the same frame.
        Physics.Simulate(Time.fixedDeltaTime);
        Mod.OnUpdate();
        Mod.OnLateUpdate();
        // A mouse press counts as "down" only in the first frame of a command, while held keys
        // stay held for all its frames.
        Input.Down.Clear();
    }

    /// <summary>Runs one command line; see the README.</summary>
    public void Run(string line)
    {
        // Accepted forms: "bhop on", "bhop off", "turn <degrees>", "scene", or "<frames> [key...]
        // [axis=value...]".
        string[] t = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (t.Length == 2 && t[0] == "bhop" && (t[1] == "on" || t[1] == "off"))
        {
            GrannyBhop.BhopEnabled = t[1] == "on";
        }
        else if (t.Length == 2 && t[0] == "turn")
        {
            // Turns about world up before the current rotation; "turn 90" maps forward (0, 0, 1)
            // to (1, 0, 0), facing Granny.
            Player.transform.rotation = Quaternion.AngleAxis(float.Parse(t[1], CultureInfo.InvariantCulture), Vector3.up) * Player.transform.rotation;
        }
        else if (t.Length == 1 && t[0] == "scene")
        {
            // Rebuilding destroys everything the mod created, then the mod is told of a fresh
            // scene load.
            Build();
            Mod.OnSceneWasLoaded(0, "Scene");
        }
        else
        {
            // An empty line gives int.Parse(""), whose FormatException Main reports; "10 Space
            // Vertical=1" holds Space and pushes forward for 10 frames, 0.2 s.
            int frames = int.Parse(t.Length > 0 ? t[0] : "", CultureInfo.InvariantCulture);
            var keys = new List<KeyCode>();
            var axes = new Dictionary<string, float>();
            foreach (string token in t.Skip(1))
            {
                string[] kv = token.Split('=');
                // A token such as "a=b=c" has three parts and falls through to Enum.Parse, which
                // throws ArgumentException.
                if (kv.Length == 2) axes[AxisNames[kv[0]]] = float.Parse(kv[1], CultureInfo.InvariantCulture);
                else keys.Add(Enum.Parse<KeyCode>(token));
            }

            Input.Held.UnionWith(keys);
            // Only Mouse0 and above also count as pressed down, for GetMouseButtonDown; keyboard
            // keys are only held.
            Input.Down.UnionWith(keys.Where(k => k >= KeyCode.Mouse0));
            foreach (var a in axes) Input.Axes[a.Key] = a.Value;
            // The finally clears input even if a frame throws, so the next line starts with
            // nothing held.
            try
            {
                for (int i = 0; i < frames; i++) Frame();
            }
            finally
            {
                Input.Held.Clear();
                Input.Down.Clear();
                Input.Axes.Clear();
            }
        }
    }

    public string State()
    {
        string beam = Visual("PhysGunBeamCube"), box = Visual("PhysGunHighlightBox");
        return string.Join(Environment.NewLine,
            FormattableString.Invariant($"Player pos={Player.transform.position} vel={Player.velocity} speeds=({Player.forwardSpeed:F2}, {Player.backwardSpeed:F2}, {Player.sidestepSpeed:F2}) jump={Player.jumpSpeed:F2} grounded={Player.character.isGrounded} enabled={Player.enabled}"),
            FormattableString.Invariant($"Crate pos={Crate.position} rot={Crate.transform.eulerAngles} vel={Crate.velocity} kinematic={Crate.isKinematic} gravity={Crate.useGravity} drag={Crate.drag:F2}"),
            FormattableString.Invariant($"Granny pos={Granny.position} rot={Granny.eulerAngles} agent={Agent.enabled} animator={Animator.enabled}"),
            $"Visuals beam={beam} box={box}");
    }

    /// <summary>shown, hidden or none for the mod's object of that name.</summary>
    private static string Visual(string name)
    {
        // Inactive objects are searched too, so a hidden object reads "hidden" rather than "none";
        // the first object with the name wins.
        var t = Object.FindObjectsOfType(typeof(Transform), true).Cast<Transform>().FirstOrDefault(o => o.name == name);
        return t == null ? "none" : t.gameObject.activeSelf ? "shown" : "hidden";
    }
}
