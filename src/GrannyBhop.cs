/*
 * Adds two player features: a bunny-hop mode driven by a Harmony prefix and postfix around the
 * first-person controller's FixedUpdate, and a physics gun driven by the mod's own Update,
 * FixedUpdate and LateUpdate callbacks. The bunny-hop code caches the controller's original speeds
 * the first time it sees the controller. Each physics step it rescales those speeds from a bonus
 * that grows once per airborne jump and drains while the jump key is up, and it adds extra
 * downward velocity while airborne. The gun raycasts from the player camera to grab either a
 * Rigidbody, which is pulled by setting its velocity, or an enemy transform, which is moved
 * directly while its NavMeshAgent and Animator are disabled. A grabbed target can be thrown, or
 * frozen into a list that LateUpdate pins in place, and a scaled-cube beam and a twelve-edge
 * bounds box mark it.
 */
using System;
using HarmonyLib;
using Il2CppInterop.Runtime;
using MelonLoader;
using System.Reflection;
using UnityEngine;
using Il2Cpp;

[assembly: MelonInfo(typeof(GrannyGModPhysics.GrannyBhop), "Granny GMod Physics", "2.4", null)]

namespace GrannyGModPhysics
{
    /// <summary>
    /// Static fields are shared with the static Harmony patch methods, while the gun state lives on
    /// the instance that MelonLoader calls each frame.
    /// </summary>
    public sealed class GrannyBhop : MelonMod
    {
        /// <summary>
        /// UnpatchSelf in OnDeinitializeMelon removes only the patches registered under this id.
        /// </summary>
        private const string HarmonyId = "GrannyGModPhysics.Bhop";
        private HarmonyLib.Harmony _harmony;
        /// <summary>
        /// Set in OnInitializeMelon so the static patch methods can reach LoggerInstance.
        /// </summary>
        private static GrannyBhop _instance;

        /// <summary>
        /// Controller whose speeds are cached; when the patched FixedUpdate runs on a different
        /// instance, the originals are captured again from that instance.
        /// </summary>
        private static FPSControllerNEW _player;
        /// <summary>
        /// Found by the throttled search in FindPlayerComponents and read only by CanMove.
        /// </summary>
        private static playerCrawl _crawl;
        private static PlayerFreeze _freeze;

        #region Bhop Settings
        /// <summary>
        /// When false, the prefix resets the bonus and restores original speeds every physics step,
        /// and the postfix returns at once.
        /// </summary>
        public static bool BhopEnabled = false;

        /// <summary>
        /// Written both to the controller's jumpSpeed and directly as the upward velocity at
        /// takeoff.
        /// </summary>
        public static float JumpForce = 7.5f;
        /// <summary>
        /// BaseSpeed and MaxSpeed are target move speeds, so the bonus runs from 0 to MaxSpeed -
        /// BaseSpeed; with the defaults that is 0 to 7.5, and reaching it takes 14 jumps at 0.55
        /// each.
        /// </summary>
        public static float BaseSpeed = 4.5f;
        public static float AccelerationPerJump = 0.55f;
        public static float MaxSpeed = 12f;
        /// <summary>
        /// Total downward acceleration while airborne; the postfix adds only the part beyond
        /// Physics.gravity.y.
        /// </summary>
        public static float Gravity = 20f;
        /// <summary>
        /// Bonus drained per second while the jump key is up; with 4, a full 7.5 bonus drains in
        /// 1.875 s.
        /// </summary>
        public static float SpeedDecay = 4f;
        /// <summary>
        /// Works only as a lower bound: inAirMultiplier becomes the larger of this value and the
        /// original one.
        /// </summary>
        public static float AirControl = 1f;
        #endregion

        #region Phys Gun Settings
        /// <summary>
        /// Gates input handling in OnUpdate; OnFixedUpdate and OnLateUpdate do not check it.
        /// </summary>
        public static bool PhysGunEnabled = true;

        /// <summary>
        /// The target is kept only while this key or the middle mouse button is held, and letting
        /// go of both releases it.
        /// </summary>
        public static KeyCode GrabKey = KeyCode.G;
        public static KeyCode RotateKey = KeyCode.R;
        
        /// <summary>
        /// Degrees of rotation per unit of raw mouse axis while RotateKey is held.
        /// </summary>
        public static float RotateSpeed = 5f;
        /// <summary>
        /// Raycast length; the hold distance is then clamped to MinHoldDistance..MaxHoldDistance,
        /// so a hit at 1.0 is held at 1.8.
        /// </summary>
        public static float MaxGrabDistance = 18f;
        public static float MinHoldDistance = 1.8f;
        public static float MaxHoldDistance = 14f;
        /// <summary>
        /// Proportional gain: the held body's velocity is its offset from the hold point times
        /// this, so an offset of 0.5 gives 9 units per second.
        /// </summary>
        public static float PullForce = 18f;
        /// <summary>
        /// Throws set a Rigidbody's velocity to this along the view; enemies get 0.75 of it, which
        /// is 21, plus 4 units per second upward.
        /// </summary>
        public static float ThrowForce = 28f;
        #endregion

        #region Phys Gun State
        /// <summary>
        /// Cached camera, checked again for enabled and active on every GetPlayerCamera call.
        /// </summary>
        private Camera _playerCam;
        /// <summary>
        /// Set only by TryGrabObject, and cleared by release or freeze.
        /// </summary>
        private Rigidbody _grabbedRb;

        /// <summary>
        /// Snapshot of a frozen enemy's pose plus the enabled states its agent and animator had
        /// before the first grab.
        /// </summary>
        private struct FrozenEnemyData
        {
            public Transform Root;
            public Vector3 Position;
            public Quaternion Rotation;
            public UnityEngine.AI.NavMeshAgent Agent;
            public Animator Anim;
            /// <summary>
            /// Copied back into _enemyHadAgentEnabled and _enemyHadAnimatorEnabled when a frozen
            /// enemy is grabbed again, because its components are already disabled at that point.
            /// </summary>
            public bool HadAgent;
            public bool HadAnim;
        }

        /// <summary>
        /// OnLateUpdate writes each entry's stored pose back every frame, and it drops entries
        /// whose root has been destroyed.
        /// </summary>
        private readonly System.Collections.Generic.List<FrozenEnemyData> _frozenEnemies = new System.Collections.Generic.List<FrozenEnemyData>();
        /// <summary>
        /// Stays set during a throw as well; only while _enemyThrowTimer is 0 or less does it count
        /// as held.
        /// </summary>
        private Transform _grabbedEnemyRoot;
        private UnityEngine.AI.NavMeshAgent _grabbedEnemyAgent;
        private Animator _grabbedEnemyAnimator;
        /// <summary>
        /// These flags make release re-enable only the components that were on before the grab.
        /// </summary>
        private bool _enemyHadAgentEnabled;
        private bool _enemyHadAnimatorEnabled;

        /// <summary>
        /// Throw flight state: OnUpdate integrates this velocity while the timer is above zero, and
        /// the enemy's components are restored when the timer runs out.
        /// </summary>
        private Vector3 _enemyThrowVelocity;
        private float _enemyThrowTimer;

        /// <summary>
        /// Distance along the camera's forward axis at which the target is held; scrolling changes
        /// it within the clamp range.
        /// </summary>
        private float _holdDistance;
        /// <summary>
        /// Rigidbody settings saved at grab time and written back on release or freeze.
        /// </summary>
        private bool _originalUseGravity;
        private float _originalDrag;
        private float _originalAngularDrag;

        /// <summary>
        /// Starts at the target's rotation when grabbed; mouse input while rotating builds on it,
        /// and the physics step turns the target toward it.
        /// </summary>
        private Quaternion _targetRotation;
        /// <summary>
        /// True exactly while rotation mode has the player controller disabled; every path that
        /// ends rotation sets this false and re-enables the controller.
        /// </summary>
        private bool _isRotating;
        /// <summary>
        /// Set by a throw or freeze and cleared once the grab key is let go, so the held key does
        /// not grab the same target again on the next frame.
        /// </summary>
        private bool _grabNeedsRelease;

        // Visuals
        private GameObject _beamCube;
        /// <summary>
        /// One material shared by the beam and all highlight edges, created once and reused.
        /// </summary>
        private Material _glowMaterial;
        /// <summary>
        /// Twelve edge cubes parented to _highlightContainer, created together the first time the
        /// box is shown.
        /// </summary>
        private GameObject[] _highlightEdges;
        private GameObject _highlightContainer;
        #endregion

        #region Initialization & Events
        /// <summary>
        /// If the FixedUpdate lookup fails, nothing is patched and bhop does nothing, but the gun
        /// still works; exceptions are logged and not rethrown.
        /// </summary>
        public override void OnInitializeMelon()
        {
            _instance = this;
            try
            {
                _harmony = new HarmonyLib.Harmony(HarmonyId);

                MethodInfo fixedUpdate = AccessTools.Method(typeof(FPSControllerNEW), nameof(FPSControllerNEW.FixedUpdate));
                if (fixedUpdate != null)
                {
                    MethodInfo prefix = AccessTools.Method(typeof(GrannyBhop), nameof(FixedUpdatePrefix));
                    MethodInfo postfix = AccessTools.Method(typeof(GrannyBhop), nameof(FixedUpdatePostfix));
                    _harmony.Patch(fixedUpdate, prefix: new HarmonyMethod(prefix), postfix: new HarmonyMethod(postfix));
                }

                LoggerInstance.Msg("Granny GMod Physics v2.4 initialized! [G] Grab/Unfreeze | [R]+Mouse Rotate | [LMB] Throw | [RMB] Freeze");
            }
            catch (Exception ex)
            {
                LoggerInstance.Error(ex.ToString());
            }
        }

        /// <summary>
        /// ReleaseObject and RestoreOriginalValues run before the references are cleared, because
        /// both need the current target and controller. Clearing _player makes the next prefix call
        /// capture the new scene's originals, and a _nextSearch of 0 lets the component search run
        /// at once.
        /// </summary>
        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            ReleaseObject();
            RestoreOriginalValues();
            _frozenEnemies.Clear();
            _player = null;
            _playerCam = null;
            _crawl = null;
            _freeze = null;
            _beamCube = null;
            _highlightContainer = null;
            _highlightEdges = null;
            _enemyThrowTimer = 0f;
            _bonusSpeed = 0f;
            _jumpLatched = false;
            _waitingForAirborne = false;
            _nextSearch = 0f;
        }

        public override void OnDeinitializeMelon()
        {
            ReleaseObject();
            RestoreOriginalValues();
            _harmony?.UnpatchSelf();
        }
        #endregion

        /// <summary>
        /// Returns the cached camera if it is still enabled and active; otherwise the first
        /// enabled, active camera under the player; otherwise the first such camera in the scene;
        /// otherwise null. Every caller returns early on null.
        /// </summary>
        private Camera GetPlayerCamera()
        {
            if (_playerCam != null && _playerCam.enabled && _playerCam.gameObject.activeInHierarchy) return _playerCam;
            if (_player != null)
            {
                // Inactive children are included in the search, but the filter below skips any
                // camera not active in the hierarchy.
                var cams = _player.GetComponentsInChildren(Il2CppType.From(typeof(Camera)), true);
                foreach (var c in cams)
                {
                    var cam = c.TryCast<Camera>();
                    if (cam != null && cam.enabled && cam.gameObject.activeInHierarchy)
                    {
                        _playerCam = cam;
                        return _playerCam;
                    }
                }
            }
            // This scene-wide search runs on every call while no camera qualifies, and the first
            // match in the returned order wins.
            var all = UnityEngine.Object.FindObjectsOfType(Il2CppType.From(typeof(Camera)));
            foreach (var o in all)
            {
                var cam = o.TryCast<Camera>();
                if (cam != null && cam.enabled && cam.gameObject.activeInHierarchy)
                {
                    _playerCam = cam;
                    return _playerCam;
                }
            }
            return null;
        }



        /// <summary>
        /// Disables the whole controller, so Unity stops calling its FixedUpdate while rotating and
        /// the bhop patches pause with it.
        /// </summary>
        private void SetPlayerLookLocked(bool locked)
        {
            if (_player != null)
            {
                _player.enabled = !locked;
            }
        }

        /// <summary>
        /// Advances an enemy throw, starts or ends a grab from the key state, then handles
        /// rotation, scroll, throw, freeze and visuals for the current target.
        /// </summary>
        public override void OnUpdate()
        {
            if (!PhysGunEnabled) return;

            // Simple Euler flight with 15 units per second squared of downward acceleration; at 60
            // fps the first frame moves 21/60 = 0.35 along the view.
            if (_enemyThrowTimer > 0f && _grabbedEnemyRoot != null)
            {
                _enemyThrowTimer -= Time.deltaTime;
                _grabbedEnemyRoot.position += _enemyThrowVelocity * Time.deltaTime;
                _enemyThrowVelocity.y -= 15f * Time.deltaTime;
                if (_enemyThrowTimer <= 0f)
                {
                    // Ends the flight and clears _grabbedEnemyRoot, so the enemy stops counting as
                    // thrown.
                    RestoreEnemyComponents();
                }
            }

            Camera cam = GetPlayerCamera();
            if (cam == null) return;

            bool isHolding = Input.GetKey(GrabKey) || Input.GetKey(KeyCode.Mouse2); 
            if (!isHolding) _grabNeedsRelease = false;
            // A thrown enemy does not count as a target, so a new grab can start while it is still
            // flying.
            bool hasTarget = _grabbedRb != null || (_grabbedEnemyRoot != null && _enemyThrowTimer <= 0f);

            // TryGrabObject runs every frame while the key is held with no target, so sweeping the
            // crosshair grabs the first thing it crosses; after a throw or freeze the key must be
            // let go first.
            if (isHolding && !hasTarget && !_grabNeedsRelease)
            {
                TryGrabObject(cam);
            }
            else if (!isHolding && hasTarget)
            {
                ReleaseObject();
            }

            // Checked again because the grab or release above may have changed the state.
            if (_grabbedRb != null || (_grabbedEnemyRoot != null && _enemyThrowTimer <= 0f))
            {
                bool currentRotating = Input.GetKey(RotateKey);
                // The controller is enabled or disabled only when the rotate key changes state,
                // not every frame.
                if (currentRotating != _isRotating)
                {
                    _isRotating = currentRotating;
                    SetPlayerLookLocked(_isRotating);
                }

                if (_isRotating)
                {
                    float mouseX = Input.GetAxisRaw("Mouse X") * RotateSpeed;
                    float mouseY = Input.GetAxisRaw("Mouse Y") * RotateSpeed;

                    // Yaw turns about world up and pitch about the camera's right axis; both are
                    // multiplied on the left, so they act in world space. A raw mouse X of 1 gives
                    // -5 degrees of yaw.
                    Quaternion yaw = Quaternion.AngleAxis(-mouseX, Vector3.up);
                    Quaternion pitch = Quaternion.AngleAxis(mouseY, cam.transform.right);
                    _targetRotation = yaw * pitch * _targetRotation;
                }

                float scroll = Input.GetAxis("Mouse ScrollWheel");
                if (Mathf.Abs(scroll) > 0.001f)
                {
                    // Each 0.1 of scroll changes the distance by 0.45 before clamping.
                    _holdDistance = Mathf.Clamp(_holdDistance + scroll * 4.5f, MinHoldDistance, MaxHoldDistance);
                }

                // On a throw or freeze frame the visuals are not updated, because both of those
                // calls hide them.
                if (Input.GetMouseButtonDown(0))
                {
                    ReleaseObject(throwForward: true, forwardDir: cam.transform.forward);
                    _grabNeedsRelease = true;
                }
                else if (Input.GetMouseButtonDown(1))
                {
                    FreezeCurrentTarget();
                    _grabNeedsRelease = true;
                }
                else
                {
                    Transform activeTransform = (_grabbedRb != null) ? _grabbedRb.transform : _grabbedEnemyRoot;
                    // A Rigidbody uses its world center of mass; an enemy uses the center of its
                    // combined renderer bounds.
                    Vector3 targetCenter = (_grabbedRb != null) ? _grabbedRb.worldCenterOfMass : GetObjectBounds(activeTransform).center;
                    
                    UpdateBeam(cam, targetCenter);
                    UpdateHighlight(activeTransform);
                }
            }
            else
            {
                if (_isRotating)
                {
                    _isRotating = false;
                    SetPlayerLookLocked(false);
                }
                HideVisuals();
            }
        }

        /// <summary>
        /// Runs even when PhysGunEnabled is false; a lost camera drops any held target, but a
        /// thrown enemy keeps flying.
        /// </summary>
        public override void OnFixedUpdate()
        {
            Camera cam = GetPlayerCamera();
            if (cam == null)
            {
                if (_grabbedRb != null || (_grabbedEnemyRoot != null && _enemyThrowTimer <= 0f)) ReleaseObject();
                return;
            }

            if (_grabbedRb != null)
            {
                Vector3 idealPos = cam.transform.position + cam.transform.forward * _holdDistance;
                Vector3 diff = idealPos - _grabbedRb.position;
                
                // Velocity is set in proportion to the offset; with a 0.02 step and a gain of 18,
                // one step covers 36% of the gap before drag.
                _grabbedRb.velocity = diff * PullForce;
                // Angular velocity is zeroed so the rotation comes only from MoveRotation toward
                // _targetRotation.
                _grabbedRb.angularVelocity = Vector3.zero;
                // With a 0.02 step the factor is 0.3, so each step closes 30% of the remaining
                // angle.
                _grabbedRb.MoveRotation(Quaternion.Slerp(_grabbedRb.rotation, _targetRotation, Time.fixedDeltaTime * 15f));
            }
            else if (_grabbedEnemyRoot != null && _enemyThrowTimer <= 0f)
            {
                Vector3 idealPos = cam.transform.position + cam.transform.forward * _holdDistance;
                // The enemy is held 0.9 units below the aim point.
                idealPos.y -= 0.9f;
                
                // This eases toward the hold point, but OnLateUpdate then snaps the enemy exactly
                // to it and to _targetRotation.
                _grabbedEnemyRoot.position = Vector3.Lerp(_grabbedEnemyRoot.position, idealPos, Time.fixedDeltaTime * 15f);
                _grabbedEnemyRoot.rotation = Quaternion.Slerp(_grabbedEnemyRoot.rotation, _targetRotation, Time.fixedDeltaTime * 15f);
            }

        }

        /// <summary>
        /// LateUpdate runs after the game's AI and animation, so the poses written here are the
        /// ones rendered. The list is walked backwards so RemoveAt does not skip entries.
        /// </summary>
        public override void OnLateUpdate()
        {
            for (int i = _frozenEnemies.Count - 1; i >= 0; i--)
            {
                var data = _frozenEnemies[i];
                if (data.Root == null)
                {
                    _frozenEnemies.RemoveAt(i);
                }
                else
                {
                    data.Root.position = data.Position;
                    data.Root.rotation = data.Rotation;
                }
            }

            // Hard-sets the held enemy's pose every frame, so the enemy's own updates cannot move
            // it.
            if (_grabbedEnemyRoot != null && _enemyThrowTimer <= 0f)
            {
                Camera cam = GetPlayerCamera();
                if (cam != null)
                {
                    Vector3 idealPos = cam.transform.position + cam.transform.forward * _holdDistance;
                    idealPos.y -= 0.9f;
                    _grabbedEnemyRoot.position = idealPos;
                    _grabbedEnemyRoot.rotation = _targetRotation;
                }
            }
        }

        #region Grabbing / Releasing Logic

        /// <summary>
        /// Takes the nearest hit that is an enemy, or else the nearest non-trigger collider with a
        /// dynamic or unlockable Rigidbody, and stops after the first grab.
        /// </summary>
        private void TryGrabObject(Camera cam)
        {
            Ray ray = new Ray(cam.transform.position, cam.transform.forward);
            // RaycastAll returns hits in no set order, so they are sorted nearest first.
            RaycastHit[] hits = Physics.RaycastAll(ray, MaxGrabDistance);

            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

            foreach (var hit in hits)
            {
                if (hit.collider == null) continue;

                // Colliders under the player's own transform are skipped so the player cannot grab
                // itself.
                if (_player != null && hit.collider.transform.IsChildOf(_player.transform)) continue;

                // The enemy test comes before the trigger test, so an enemy can be grabbed through
                // a trigger collider.
                Transform enemyRoot = FindEnemyRoot(hit.collider.transform);
                if (enemyRoot != null)
                {
                    // Ends any throw still in flight and re-enables its components before
                    // _grabbedEnemyRoot is replaced.
                    RestoreEnemyComponents();

                    bool foundInFrozen = false;
                    // A frozen enemy is unfrozen by grabbing it: every matching entry is removed,
                    // and its saved flags replace the current enabled states, which now read
                    // false.
                    for (int i = _frozenEnemies.Count - 1; i >= 0; i--)
                    {
                        if (_frozenEnemies[i].Root == enemyRoot)
                        {
                            _enemyHadAgentEnabled = _frozenEnemies[i].HadAgent;
                            _enemyHadAnimatorEnabled = _frozenEnemies[i].HadAnim;
                            _frozenEnemies.RemoveAt(i);
                            foundInFrozen = true;
                        }
                    }

                    // A timer of 0 marks the enemy as held rather than thrown.
                    _enemyThrowTimer = 0f;
                    _grabbedEnemyRoot = enemyRoot;
                    _targetRotation = enemyRoot.rotation;

                    // Takes the first agent found, including on inactive children, and disables it
                    // while held.
                    var agentObj = enemyRoot.GetComponentInChildren(Il2CppType.From(typeof(UnityEngine.AI.NavMeshAgent)), true);
                    _grabbedEnemyAgent = agentObj != null ? agentObj.TryCast<UnityEngine.AI.NavMeshAgent>() : null;
                    if (_grabbedEnemyAgent != null)
                    {
                        if (!foundInFrozen) _enemyHadAgentEnabled = _grabbedEnemyAgent.enabled;
                        _grabbedEnemyAgent.enabled = false;
                    }
                    else
                    {
                        if (!foundInFrozen) _enemyHadAgentEnabled = false;
                    }

                    var animObj = enemyRoot.GetComponentInChildren(Il2CppType.From(typeof(Animator)), true);
                    _grabbedEnemyAnimator = animObj != null ? animObj.TryCast<Animator>() : null;
                    if (_grabbedEnemyAnimator != null)
                    {
                        if (!foundInFrozen) _enemyHadAnimatorEnabled = _grabbedEnemyAnimator.enabled;
                        _grabbedEnemyAnimator.enabled = false;
                    }
                    else
                    {
                        if (!foundInFrozen) _enemyHadAnimatorEnabled = false;
                    }

                    _holdDistance = Mathf.Clamp(hit.distance, MinHoldDistance, MaxHoldDistance);
                    LoggerInstance.Msg($"[PhysGun] Схоплены вораг: '{enemyRoot.name}'");
                    return;
                }

                // Trigger colliders are skipped only on the Rigidbody path.
                if (hit.collider.isTrigger) continue;

                // Looks for the nearest Rigidbody on the collider or one of its parents.
                var rbObj = hit.collider.GetComponentInParent(Il2CppType.From(typeof(Rigidbody)));
                Rigidbody rb = rbObj != null ? rbObj.TryCast<Rigidbody>() : null;

                if (rb == null) continue;

                // A kinematic body is made dynamic unless its root's name contains one of the
                // listed substrings, in which case the next hit is tried. Release does not set the
                // flag back.
                if (rb.isKinematic)
                {
                    string rootName = rb.transform.root.name.ToLowerInvariant();
                    if (rootName.Contains("huset") || rootName.Contains("house")) continue;
                    rb.isKinematic = false;
                }

                _grabbedRb = rb;
                _targetRotation = rb.rotation;
                _holdDistance = Mathf.Clamp(hit.distance, MinHoldDistance, MaxHoldDistance);

                // Saved so that release and freeze can put these values back.
                _originalUseGravity = rb.useGravity;
                _originalDrag = rb.drag;
                _originalAngularDrag = rb.angularDrag;

                // Gravity is turned off and drag set to 8 to damp the pull, and WakeUp makes a
                // sleeping body respond to the velocity set in the next physics step.
                rb.useGravity = false;
                rb.drag = 8f;
                rb.angularDrag = 8f;
                rb.WakeUp();
                
                LoggerInstance.Msg($"[PhysGun] Схоплены прадмет: '{rb.gameObject.name}'");
                return;
            }
        }

        /// <summary>
        /// Returns the transform that should be moved as an enemy, or null. Any ancestor name
        /// containing an excluded substring wins first; then an ancestor NavMeshAgent; then an
        /// ancestor Animator whose object name has none of the listed substrings; then the nearest
        /// ancestor whose name matches the listed substrings.
        /// </summary>
        private Transform FindEnemyRoot(Transform hitTransform)
        {
            {
                Transform check = hitTransform;
                while (check != null)
                {
                    string n = check.name.ToLowerInvariant();
                    if (n.Contains("usefulobjects") || n.Contains("allamoveobject") || n.Contains("grannyhelahuset"))
                        return null;
                    check = check.parent;
                }
            }

            // The agent's own transform becomes the root that is moved, not the collider that was
            // hit.
            var agentObj = hitTransform.GetComponentInParent(Il2CppType.From(typeof(UnityEngine.AI.NavMeshAgent)));
            var agent = agentObj != null ? agentObj.TryCast<UnityEngine.AI.NavMeshAgent>() : null;
            if (agent != null)
            {
                return agent.transform;
            }

            var animObj = hitTransform.GetComponentInParent(Il2CppType.From(typeof(Animator)));
            var anim = animObj != null ? animObj.TryCast<Animator>() : null;
            if (anim != null)
            {
                string objName = anim.gameObject.name.ToLowerInvariant();
                if (!objName.Contains("door") && !objName.Contains("drawer") && !objName.Contains("lucka") && !objName.Contains("skåp"))
                {
                    return anim.transform;
                }
            }

            // Walks upward from the hit and returns the lowest ancestor whose name contains one of
            // the first substrings and neither of the last two.
            Transform t = hitTransform;
            while (t != null)
            {
                string name = t.name.ToLowerInvariant();
                if (name.Contains("granny") || name.Contains("slendrina") || name.Contains("spider") || name.Contains("angelene") || name.Contains("crow"))
                {
                    if (!name.Contains("huset") && !name.Contains("house"))
                    {
                        return t;
                    }
                }
                t = t.parent;
            }

            return null;
        }

        /// <summary>
        /// Levels the enemy to its yaw only, so (30, 90, 10) becomes (0, 90, 0). The agent is
        /// warped to the current position before it is enabled, and each component is re-enabled
        /// only if it was on before the grab. The references are cleared even when the root is
        /// gone.
        /// </summary>
        private void RestoreEnemyComponents()
        {
            if (_grabbedEnemyRoot != null)
            {
                Vector3 euler = _grabbedEnemyRoot.eulerAngles;
                _grabbedEnemyRoot.rotation = Quaternion.Euler(0f, euler.y, 0f);

                if (_grabbedEnemyAgent != null && _enemyHadAgentEnabled)
                {
                    _grabbedEnemyAgent.Warp(_grabbedEnemyRoot.position);
                    _grabbedEnemyAgent.enabled = true;
                }
                if (_grabbedEnemyAnimator != null && _enemyHadAnimatorEnabled)
                {
                    _grabbedEnemyAnimator.enabled = true;
                }
            }
            _grabbedEnemyRoot = null;
            _grabbedEnemyAgent = null;
            _grabbedEnemyAnimator = null;
        }

        /// <summary>
        /// Always ends rotation mode and hides visuals. A Rigidbody gets its saved settings back,
        /// plus a throw velocity if asked. A held enemy either starts a timed throw, keeping
        /// _grabbedEnemyRoot set, or has its components restored; an enemy already in flight is
        /// left alone.
        /// </summary>
        private void ReleaseObject(bool throwForward = false, Vector3 forwardDir = default)
        {
            if (_isRotating)
            {
                _isRotating = false;
                SetPlayerLookLocked(false);
            }

            if (_grabbedRb != null)
            {
                _grabbedRb.useGravity = _originalUseGravity;
                _grabbedRb.drag = _originalDrag;
                _grabbedRb.angularDrag = _originalAngularDrag;

                if (throwForward)
                {
                    // This replaces the body's velocity rather than adding to it; forwardDir is
                    // only read when throwing.
                    _grabbedRb.velocity = forwardDir * ThrowForce;
                }
                _grabbedRb = null;
            }

            if (_grabbedEnemyRoot != null && _enemyThrowTimer <= 0f)
            {
                if (throwForward)
                {
                    // With a forward direction of (0, 0, 1) and the defaults, this gives (0, 4,
                    // 21), flown for 0.65 s in OnUpdate.
                    _enemyThrowVelocity = (forwardDir * (ThrowForce * 0.75f)) + (Vector3.up * 4f);
                    _enemyThrowTimer = 0.65f;
                }
                else
                {
                    RestoreEnemyComponents();
                }
            }

            HideVisuals();
        }

        /// <summary>
        /// A Rigidbody is frozen by stopping it and making it kinematic. An enemy is frozen by
        /// adding its current pose to _frozenEnemies with its components still disabled. Either one
        /// is unfrozen by grabbing it again.
        /// </summary>
        private void FreezeCurrentTarget()
        {
            if (_isRotating)
            {
                _isRotating = false;
                SetPlayerLookLocked(false);
            }

            if (_grabbedRb != null)
            {
                // Velocities are zeroed before isKinematic is set, so nothing is carried over if
                // the body is later made dynamic again.
                _grabbedRb.velocity = Vector3.zero;
                _grabbedRb.angularVelocity = Vector3.zero;
                _grabbedRb.isKinematic = true;
                
                _grabbedRb.useGravity = _originalUseGravity;
                _grabbedRb.drag = _originalDrag;
                _grabbedRb.angularDrag = _originalAngularDrag;

                LoggerInstance.Msg($"[PhysGun] Замарожаны прадмет: '{_grabbedRb.gameObject.name}'");
                _grabbedRb = null;
            }

            if (_grabbedEnemyRoot != null && _enemyThrowTimer <= 0f)
            {
                // The saved flags travel with the entry so that a later grab restores the states
                // from before the first grab.
                _frozenEnemies.Add(new FrozenEnemyData
                {
                    Root = _grabbedEnemyRoot,
                    Position = _grabbedEnemyRoot.position,
                    Rotation = _grabbedEnemyRoot.rotation,
                    Agent = _grabbedEnemyAgent,
                    Anim = _grabbedEnemyAnimator,
                    HadAgent = _enemyHadAgentEnabled,
                    HadAnim = _enemyHadAnimatorEnabled
                });
                LoggerInstance.Msg($"[PhysGun] Замарожаны вораг: '{_grabbedEnemyRoot.name}'");
                
                _grabbedEnemyRoot = null;
                _grabbedEnemyAgent = null;
                _grabbedEnemyAnimator = null;
            }

            HideVisuals();
        }
        #endregion

        #region Tyndall Beam Effect Visual Logic

        /// <summary>
        /// Uses the first shader that Shader.Find returns from the list and caches the material, so
        /// every line shares the one color (0.15, 0.85, 1, 0.95).
        /// </summary>
        private Material GetGlowMaterial()
        {
            if (_glowMaterial != null) return _glowMaterial;
            var shader = Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
            _glowMaterial = new Material(shader);
            _glowMaterial.color = new Color(0.15f, 0.85f, 1f, 0.95f);
            return _glowMaterial;
        }

        /// <summary>
        /// A primitive cube serves as the line; its collider is destroyed so the gun's own raycasts
        /// cannot hit it, and shadows are turned off.
        /// </summary>
        private GameObject CreateGlowLine(string name, Transform parent)
        {
            var lineObj = GameObject.CreatePrimitive(PrimitiveType.Cube);
            lineObj.name = name;
            if (parent != null) lineObj.transform.SetParent(parent);

            var collider = lineObj.GetComponent(Il2CppType.From(typeof(Collider)));
            if (collider != null) UnityEngine.Object.Destroy(collider);

            var renderObj = lineObj.GetComponent(Il2CppType.From(typeof(Renderer)));
            if (renderObj != null)
            {
                var renderer = renderObj.TryCast<Renderer>();
                if (renderer != null)
                {
                    renderer.material = GetGlowMaterial();
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                }
            }

            return lineObj;
        }

        /// <summary>
        /// Stretches a unit cube between two points: it is centered at the midpoint, turned so its
        /// z axis runs along the segment, and scaled to the segment's length on z. From (0,0,0) to
        /// (0,0,4) this gives center (0,0,2) and scale (t, t, 4). Near-zero segments are hidden,
        /// because LookRotation needs a nonzero direction.
        /// </summary>
        private void PositionGlowLine(GameObject lineObj, Vector3 start, Vector3 end, float thickness)
        {
            Vector3 diff = end - start;
            float length = diff.magnitude;
            if (length < 0.001f)
            {
                lineObj.SetActive(false);
                return;
            }
            lineObj.SetActive(true);
            lineObj.transform.position = (start + end) * 0.5f;
            lineObj.transform.rotation = Quaternion.LookRotation(diff);
            lineObj.transform.localScale = new Vector3(thickness, thickness, length);
        }

        /// <summary>
        /// The beam starts at a point offset from the camera (0.28 right, 0.22 down, 0.45 forward)
        /// and ends at the target point; its thickness pulses between 0.019 and 0.031 at about 2.9
        /// Hz.
        /// </summary>
        private void UpdateBeam(Camera cam, Vector3 targetPoint)
        {
            if (_beamCube == null)
            {
                _beamCube = CreateGlowLine("PhysGunBeamCube", null);
            }

            Vector3 gunTip = cam.transform.position + (cam.transform.right * 0.28f) - (cam.transform.up * 0.22f) + (cam.transform.forward * 0.45f);
            float pulsing = 0.025f + Mathf.Sin(Time.time * 18f) * 0.006f;
            PositionGlowLine(_beamCube, gunTip, targetPoint, pulsing);
        }

        /// <summary>
        /// Unions the bounds of every enabled renderer on an active object under the root; if there
        /// is none, it returns a 0.5-unit box at the root's position.
        /// </summary>
        private Bounds GetObjectBounds(Transform root)
        {
            var renders = root.GetComponentsInChildren(Il2CppType.From(typeof(Renderer)), false);
            bool has = false;
            Bounds combined = new Bounds(root.position, Vector3.one * 0.5f);

            for (int i = 0; i < renders.Length; i++)
            {
                var r = renders[i].TryCast<Renderer>();
                if (r == null || !r.enabled) continue;
                if (!has)
                {
                    combined = r.bounds;
                    has = true;
                }
                else
                {
                    combined.Encapsulate(r.bounds);
                }
            }
            return combined;
        }

        /// <summary>
        /// Draws a box around the target's renderer bounds: edges 0 to 3 trace the bottom face, 4
        /// to 7 the top face, and 8 to 11 the vertical edges. The bounds are recomputed every
        /// frame, so the box follows the target as it moves and rotates.
        /// </summary>
        private void UpdateHighlight(Transform target)
        {
            if (_highlightContainer == null)
            {
                _highlightContainer = new GameObject("PhysGunHighlightBox");
                _highlightEdges = new GameObject[12];
                for (int i = 0; i < 12; i++)
                {
                    _highlightEdges[i] = CreateGlowLine($"Edge_{i}", _highlightContainer.transform);
                }
            }
            _highlightContainer.SetActive(true);

            Bounds b = GetObjectBounds(target);
            // Expand grows the size by 0.05 on each axis, which is 0.025 beyond each face, so the
            // edges sit just outside the mesh.
            b.Expand(0.05f);

            Vector3 min = b.min;
            Vector3 max = b.max;
            Vector3 b0 = new Vector3(min.x, min.y, min.z);
            Vector3 b1 = new Vector3(max.x, min.y, min.z);
            Vector3 b2 = new Vector3(max.x, min.y, max.z);
            Vector3 b3 = new Vector3(min.x, min.y, max.z);
            Vector3 t0 = new Vector3(min.x, max.y, min.z);
            Vector3 t1 = new Vector3(max.x, max.y, min.z);
            Vector3 t2 = new Vector3(max.x, max.y, max.z);
            Vector3 t3 = new Vector3(min.x, max.y, max.z);

            float w = 0.014f;
            PositionGlowLine(_highlightEdges[0], b0, b1, w);
            PositionGlowLine(_highlightEdges[1], b1, b2, w);
            PositionGlowLine(_highlightEdges[2], b2, b3, w);
            PositionGlowLine(_highlightEdges[3], b3, b0, w);

            PositionGlowLine(_highlightEdges[4], t0, t1, w);
            PositionGlowLine(_highlightEdges[5], t1, t2, w);
            PositionGlowLine(_highlightEdges[6], t2, t3, w);
            PositionGlowLine(_highlightEdges[7], t3, t0, w);

            PositionGlowLine(_highlightEdges[8], b0, t0, w);
            PositionGlowLine(_highlightEdges[9], b1, t1, w);
            PositionGlowLine(_highlightEdges[10], b2, t2, w);
            PositionGlowLine(_highlightEdges[11], b3, t3, w);
        }

        /// <summary>
        /// Only deactivates the visuals, so the beam and the box are reused the next time they are
        /// shown.
        /// </summary>
        private void HideVisuals()
        {
            if (_beamCube != null && _beamCube.activeSelf) _beamCube.SetActive(false);
            if (_highlightContainer != null && _highlightContainer.activeSelf) _highlightContainer.SetActive(false);
        }
        #endregion

        #region Bhop Internal Logic

        /// <summary>
        /// Controller values captured the first time each controller is seen; ApplyMovementSpeeds
        /// scales from these, and RestoreOriginalValues writes them back.
        /// </summary>
        private static float _originalForward;
        private static float _originalBackward;
        private static float _originalSidestep;
        private static float _originalJump;
        private static float _originalAir;
        
        /// <summary>
        /// Speed added on top of BaseSpeed; it rises once per airborne jump and falls through
        /// decay.
        /// </summary>
        private static float _bonusSpeed;
        private static float _nextSearch;
        /// <summary>
        /// _jumpLatched blocks a second takeoff until the player is airborne or the key is
        /// released; _waitingForAirborne makes the bonus apply once, on the first airborne step
        /// after takeoff.
        /// </summary>
        private static bool _jumpLatched;
        private static bool _waitingForAirborne;
        /// <summary>
        /// Shared by both patches, so only the first exception from either one is logged.
        /// </summary>
        private static bool _errorLogged;

        private static void CaptureOriginalValues(FPSControllerNEW player)
        {
            _player = player;
            _originalForward = player.forwardSpeed;
            _originalBackward = player.backwardSpeed;
            _originalSidestep = player.sidestepSpeed;
            _originalJump = player.jumpSpeed;
            _originalAir = player.inAirMultiplier;
            _bonusSpeed = 0f;
            _jumpLatched = false;
            _waitingForAirborne = false;
        }

        /// <summary>
        /// Searches at most every 0.5 s of unscaled time, so it still runs while timeScale is 0,
        /// and only for references that are still null.
        /// </summary>
        private static void FindPlayerComponents()
        {
            if (Time.unscaledTime < _nextSearch) return;
            _nextSearch = Time.unscaledTime + 0.5f;

            if (_crawl == null)
            {
                var obj = UnityEngine.Object.FindObjectOfType(Il2CppType.From(typeof(playerCrawl)));
                if (obj != null) _crawl = obj.TryCast<playerCrawl>();
            }
            if (_freeze == null)
            {
                var obj = UnityEngine.Object.FindObjectOfType(Il2CppType.From(typeof(PlayerFreeze)));
                if (obj != null) _freeze = obj.TryCast<PlayerFreeze>();
            }
        }

        /// <summary>
        /// Bhop runs only while the controller and its CharacterController are enabled and active,
        /// the player is not crouching, the two crawl flags are clear, and the freeze is not on.
        /// </summary>
        private static bool CanMove(FPSControllerNEW player)
        {
            if (player == null || !player.enabled || !player.gameObject.activeInHierarchy) return false;
            var cc = player.character;
            if (cc == null || !cc.enabled) return false;
            if (player.playerCrouch) return false;
            if (_crawl != null && (_crawl.PlayerHukarSig || _crawl.playerIsStuck)) return false;
            // The freeze counts as active only when freezeON is set and freezeOFF is not.
            if (_freeze != null && (_freeze.freezeON && !_freeze.freezeOFF)) return false;
            return true;
        }

        private static bool HasMovementInput()
        {
            float horizontal = Input.GetAxisRaw("Horizontal");
            float vertical = Input.GetAxisRaw("Vertical");
            return Mathf.Abs(horizontal) > 0.01f || Mathf.Abs(vertical) > 0.01f;
        }

        /// <summary>
        /// All three speeds are scaled by one multiplier, so their ratios stay the same. For
        /// example, originals 5, 3 and 4 give a base of 5; with a bonus of 2 the target is 6.5, the
        /// multiplier is 1.3, and the speeds become 6.5, 3.9 and 5.2. A base near zero returns
        /// early to avoid dividing by it.
        /// </summary>
        private static void ApplyMovementSpeeds(FPSControllerNEW player)
        {
            float baseMoveSpeed = Mathf.Max(_originalForward, Mathf.Max(_originalBackward, _originalSidestep));
            if (baseMoveSpeed <= 0.001f) return;

            float safeStart = Mathf.Max(0.01f, BaseSpeed);
            float safeMax = Mathf.Max(safeStart, MaxSpeed);
            _bonusSpeed = Mathf.Clamp(_bonusSpeed, 0f, safeMax - safeStart);

            float targetMoveSpeed = Mathf.Min(safeStart + _bonusSpeed, safeMax);
            float multiplier = targetMoveSpeed / baseMoveSpeed;

            player.forwardSpeed = _originalForward * multiplier;
            player.backwardSpeed = _originalBackward * multiplier;
            player.sidestepSpeed = _originalSidestep * multiplier;
            player.jumpSpeed = JumpForce;
            player.inAirMultiplier = Mathf.Max(_originalAir, AirControl);
        }

        /// <summary>
        /// Does nothing before any controller is captured; while bhop is inactive it runs every
        /// physics step.
        /// </summary>
        private static void RestoreOriginalValues()
        {
            if (_player == null) return;
            _player.forwardSpeed = _originalForward;
            _player.backwardSpeed = _originalBackward;
            _player.sidestepSpeed = _originalSidestep;
            _player.jumpSpeed = _originalJump;
            _player.inAirMultiplier = _originalAir;
        }

        /// <summary>
        /// Runs before the controller's own FixedUpdate: it handles takeoff, grows the bonus on the
        /// first airborne step after a jump, drains it while space is up, and then writes the
        /// scaled speeds.
        /// </summary>
        private static void FixedUpdatePrefix(FPSControllerNEW __instance)
        {
            try
            {
                if (__instance == null) return;
                // Capturing again when the instance changes keeps the cached originals tied to the
                // controller they came from.
                if (_player == null || _player != __instance) CaptureOriginalValues(__instance);
                FindPlayerComponents();

                if (!BhopEnabled || !CanMove(__instance))
                {
                    _bonusSpeed = 0f;
                    _jumpLatched = false;
                    _waitingForAirborne = false;
                    RestoreOriginalValues();
                    return;
                }

                float dt = Time.fixedDeltaTime;
                // Returns before ApplyMovementSpeeds, so a zero time step leaves the speeds as
                // they were.
                if (dt <= 0f) return;

                bool jumpKey = Input.GetKey(KeyCode.Space);
                bool hasMoveInput = HasMovementInput();
                CharacterController cc = __instance.character;
                bool grounded = cc.isGrounded || __instance.PlayerIsGrounded;

                // The latch clears while airborne, so holding space jumps again on landing, and
                // the bonus does not drain as long as space stays held.
                if (!grounded)
                {
                    _jumpLatched = false;
                    if (_waitingForAirborne)
                    {
                        _waitingForAirborne = false;
                        if (hasMoveInput)
                        {
                            // Each jump adds AccelerationPerJump only while movement keys are
                            // held, capped at MaxSpeed - BaseSpeed; two jumps from zero give 1.1.
                            float maxBonus = Mathf.Max(0f, MaxSpeed - BaseSpeed);
                            _bonusSpeed = Mathf.Min(_bonusSpeed + AccelerationPerJump, maxBonus);
                        }
                    }
                }

                if (!jumpKey)
                {
                    _jumpLatched = false;
                    _waitingForAirborne = false;
                    // With the defaults this drains 4 × 0.02 = 0.08 per 0.02 s step.
                    _bonusSpeed = Mathf.MoveTowards(_bonusSpeed, 0f, SpeedDecay * dt);
                }

                if (jumpKey && grounded && !_jumpLatched)
                {
                    _jumpLatched = true;
                    _waitingForAirborne = true;
                    // Sets the controller's jump flag and speed and writes the upward velocity
                    // directly, so takeoff happens this step.
                    __instance.canJump = true;
                    __instance.jumpSpeed = JumpForce;

                    Vector3 v = __instance.velocity;
                    v.y = JumpForce;
                    __instance.velocity = v;
                }

                ApplyMovementSpeeds(__instance);
            }
            catch (Exception ex)
            {
                if (!_errorLogged)
                {
                    _instance?.LoggerInstance.Error(ex.ToString());
                    _errorLogged = true;
                }
            }
        }

        /// <summary>
        /// Runs after the controller's FixedUpdate and adds downward velocity only while airborne.
        /// With Physics.gravity.y at -9.81 and Gravity at 20, it adds -10.19 per second squared,
        /// which is -0.2038 per 0.02 s step.
        /// </summary>
        private static void FixedUpdatePostfix(FPSControllerNEW __instance)
        {
            try
            {
                if (!BhopEnabled || __instance == null || __instance != _player) return;
                CharacterController cc = __instance.character;
                if (cc == null) return;
                bool grounded = cc.isGrounded || __instance.PlayerIsGrounded;
                if (!grounded)
                {
                    Vector3 v = __instance.velocity;
                    float gravityAddition = -Gravity - Physics.gravity.y;
                    v.y += gravityAddition * Time.fixedDeltaTime;
                    __instance.velocity = v;
                }
            }
            catch (Exception ex)
            {
                if (!_errorLogged)
                {
                    _instance?.LoggerInstance.Error(ex.ToString());
                    _errorLogged = true;
                }
            }
        }
        #endregion
    }
}
