/*
 * Lets a player load and fire a placed mortar, keeping its round queue and last aim in the
 * networked object's ZDO so they survive ownership changes. Interact and UseItem claim ownership
 * and either load a bomb or leave a pending request, which UpdatePendingInteraction turns into
 * EnterControl in scope mode or seated first-person mode. While this mortar is the static
 * ActiveMortar, Update moves the target or follows the look direction and calls Fire, until
 * ExitControl undoes the operator attachment. A second path (BeginCoordinates, RefreshCoordinates,
 * AimCoordinates, CoordinateVolley) fires every queued round at a map target under a timed lease
 * stored in the ZDO. RefreshSupport counts nearby cartography tables and barrel chests to set ammo
 * capacity and the grid cell limit, and those barrels refill the queue.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MortarMod
{
    /// <summary>
    /// Implements Interactable and Hoverable, so use presses, item use and hover text on the piece
    /// arrive at Interact, UseItem and the GetHover methods.
    /// </summary>
    public class MortarLogic : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// Horizontal radius in metres around the mortar; ClampTarget and PredictDirect both use
        /// it, so a target 300 m east is pulled back to 200 m east.
        /// </summary>
        public const float MaxRange = 200f;
        /// <summary>
        /// Static, so one client controls at most one mortar at a time: EnterControl exits any
        /// earlier one, Interact refuses while any is set, and ExitControl clears it only if it
        /// still points here.
        /// </summary>
        public static MortarLogic ActiveMortar { get; private set; }
        /// <summary>
        /// Used three ways: reticle radius, scatter radius of scope shots, and the probe offset
        /// IsTargetLoaded checks around the target.
        /// </summary>
        internal const float TargetRadius = 2.5f;
        /// <summary>
        /// Seconds between shots; GetCooldownRatio divides the remaining time by this value.
        /// </summary>
        private const float Cooldown = 1.5f;
        /// <summary>
        /// ZDO keys; since they live on the networked object, every client that owns the mortar
        /// later reads the same queue and saved aim.
        /// </summary>
        private const string QueueKey = "mortar_queue_v2";
        private const string TargetKey = "mortar_last_target_v1";
        private const string HasTargetKey = "mortar_has_target_v1";
        private const string HeadingKey = "mortar_camera_heading_v1";
        private ZNetView _nview;
        private MortarArticulation _articulation;
        /// <summary>
        /// Cached gravity for the front round, recomputed only when _aimAmmo no longer matches that
        /// round's prefab.
        /// </summary>
        private float _aimGravity = 9.81f;
        private string _aimAmmo;
        private MortarReticle _reticle;
        /// <summary>
        /// World point being aimed at; its y is refreshed from MortarSurface before use, and in
        /// first-person mode it holds the predicted impact.
        /// </summary>
        private Vector3 _target;
        /// <summary>
        /// Horizontal heading for scope mode: Update moves the target along it and its side vector,
        /// and eases it toward the target each frame.
        /// </summary>
        private Vector3 _viewDirection = Vector3.forward;
        private float _saveTargetAt;
        private float _cooldown;
        /// <summary>
        /// Time control began; Update ignores Use and Jump for 0.3 s after it, so the press that
        /// entered control cannot exit it at once.
        /// </summary>
        private float _enteredAt;
        /// <summary>
        /// Set once legacy ammo has been migrated on the owner; UpdateSupply does not run until
        /// then.
        /// </summary>
        private bool _legacyChecked;
        private AmmoQueue _queue = new AmmoQueue();
        /// <summary>
        /// Last encoded string read from or written to the ZDO, so GetQueue decodes only when the
        /// stored value changes.
        /// </summary>
        private string _queueValue;

        /// <summary>
        /// Without a valid view, returns the local queue as is; otherwise it reloads from the ZDO
        /// whenever the stored string differs from _queueValue. Callers that change the returned
        /// queue must call SaveQueue, or the next mismatch check will replace their change.
        /// </summary>
        public AmmoQueue GetQueue()
        {
            if (!_nview || !_nview.IsValid())
            {
                return _queue;
            }

            var encoded = _nview.GetZDO().GetString(QueueKey, "");
            if (encoded != _queueValue)
            {
                _queue = AmmoQueue.Decode(encoded);
                _queueValue = encoded;
            }

            return _queue;
        }

        /// <summary>
        /// Records the written string in _queueValue first, so the following GetQueue sees a match
        /// and keeps the same queue object; needs a valid _nview.
        /// </summary>
        private void SaveQueue()
        {
            _queueValue = _queue.Encode();
            _nview.GetZDO().Set(QueueKey, _queueValue);
        }

        /// <summary>
        /// With an invalid view this returns before articulation, reticle or the destroy hook
        /// exist, so later code checks those for null.
        /// </summary>
        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            if (!_nview || !_nview.IsValid())
            {
                return;
            }

            _articulation = GetComponent<MortarArticulation>();
            // The reticle is its own root object, not a child of the mortar, which is why
            // OnDestroy destroys it explicitly.
            _reticle = new GameObject("MortarTargetingReticle").AddComponent<MortarReticle>();
            _reticle.Initialize(TargetRadius);
            var wear = GetComponent<WearNTear>();
            if (wear)
            {
                // Destroying the piece runs DropLoadedAmmo, so loaded rounds come back as items
                // instead of vanishing.
                wear.m_onDestroyed += DropLoadedAmmo;
            }
        }

        private void OnDestroy()
        {
            // Releasing control here detaches the operator and clears the static ActiveMortar
            // before this object disappears.
            if (ActiveMortar == this)
            {
                ExitControl();
            }

            if (_reticle)
            {
                UnityEngine.Object.Destroy(_reticle.gameObject);
            }
        }

        /// <summary>
        /// Reused hit buffer for PredictDirect; each segment reports at most 64 hits.
        /// </summary>
        private readonly RaycastHit[] _directHits = new RaycastHit[64];
        /// <summary>
        /// The first steps (pending entry, lease expiry, cooldown, migration, supply) run for every
        /// mortar; the rest only for the one under local control.
        /// </summary>
        private void Update()
        {
            UpdatePendingInteraction();
            UpdateCoordinateLock();
            _cooldown = Mathf.Max(0f, _cooldown - Time.deltaTime);
            // Migration waits until this client owns the mortar and the item and scene databases
            // exist, because it builds and drops items.
            if (!_legacyChecked && _nview && _nview.IsValid() && _nview.IsOwner() && ObjectDB.instance && ZNetScene.instance)
            {
                MigrateLegacyAmmo();
                _legacyChecked = true;
            }
            if (_legacyChecked) { UpdateSupply(); }
            if (ActiveMortar != this)
            {
                return;
            }

            var player = Player.m_localPlayer;
            // Control ends when ownership is lost, a coordinate volley holds the mortar, the
            // player dies or teleports, or moves more than 10 m away.
            if (!_nview || !_nview.IsValid() || !_nview.IsOwner() || CoordinateBusy || !player || player.IsDead() || player.IsTeleporting()
                || (transform.position - player.transform.position).magnitude > 10f)
            {
                ExitControl();
                return;
            }
            PublishOperator(player);
            // Control is kept but aiming and firing pause while coordinate mode holds the map
            // input.
            if (MortarCoordinateMode.BlocksMapInput) { return; }
            _target.y = MortarSurface.GetHeight(_target);
            if (!FirstPerson)
            {
                // Scope mode persists the target here, at most every 0.5 s; first-person mode
                // persists its look in UpdateDirectAim instead.
                SaveTarget(false);
            }

            // No exit, aiming or firing while chat, console, inventory, menu or text input has the
            // keys.
            if (Chat.instance && Chat.instance.HasFocus() || Console.IsVisible() || InventoryGui.IsVisible() || Menu.IsVisible() || TextInput.IsVisible())
            {
                return;
            }

            if (Time.time - _enteredAt > 0.3f)
            {
                if (ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse") || ZInput.GetButtonDown("Jump") || ZInput.GetButtonDown("JoyJump"))
                {
                    ExitControl();
                    return;
                }
            }

            // First-person aim follows the player's look each frame; the movement keys below are
            // not read.
            if (FirstPerson)
            {
                UpdateDirectAim(player);
                if (_cooldown <= 0f && (ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyAttack"))) { Fire(player); }
                return;
            }

            // Stick and keys are summed, so holding both can reach 2 before the clamp below.
            var strafe = ZInput.GetJoyLeftStickX() + (ZInput.GetButton("Right") ? 1f : 0f) - (ZInput.GetButton("Left") ? 1f : 0f);
            var distance = -ZInput.GetJoyLeftStickY() + (ZInput.GetButton("Forward") ? 1f : 0f) - (ZInput.GetButton("Backward") ? 1f : 0f);
            var forward = GetAimDirection();
            var side = Vector3.Cross(Vector3.up, forward);
            // Target speed is 20 m/s; the clamp keeps diagonal or combined input at that speed. At
            // 60 fps, Right plus Forward gives about 0.47 m raw, clamped to 0.33 m.
            var movement = (side * strafe + forward * distance) * (20f * Time.deltaTime);
            movement = Vector3.ClampMagnitude(movement, 20f * Time.deltaTime);
            _target = ClampTarget(_target + movement);
            _target.y = MortarSurface.GetHeight(_target);
            // Eases the heading toward the mortar-to-target direction, so pushing Forward keeps
            // moving the target away from the mortar.
            _viewDirection = MortarViewMath.Heading(_viewDirection, _target - transform.position, Time.deltaTime);
            if (_articulation) { _articulation.AimAt(_target, GetAimGravity()); }
            if (_cooldown <= 0f && (ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyAttack"))) { Fire(player); }
        }

        /// <summary>
        /// Only the horizontal offset is limited; the y of the input is kept. A mortar at the
        /// origin turns (300, 5, 0) into (200, 5, 0).
        /// </summary>
        internal Vector3 ClampTarget(Vector3 position)
        {
            var delta = position - transform.position;
            delta.y = 0f;
            delta = Vector3.ClampMagnitude(delta, MaxRange);
            return new Vector3(transform.position.x + delta.x, position.y, transform.position.z + delta.z);
        }

        internal Vector3 GetAimDirection()
        {
            return _viewDirection;
        }

        /// <summary>
        /// Writes only as owner and only for a finite target; unforced calls are throttled to one
        /// every 0.5 s, while ExitControl forces a final write.
        /// </summary>
        private void SaveTarget(bool force)
        {
            if (!_nview || !_nview.IsValid() || !_nview.IsOwner() || !MortarViewMath.IsFinite(_target))
            {
                return;
            }

            if (!force && Time.time < _saveTargetAt)
            {
                return;
            }

            _saveTargetAt = Time.time + 0.5f;
            var zdo = _nview.GetZDO();
            zdo.Set(TargetKey, _target);
            zdo.Set(HeadingKey, _viewDirection);
            zdo.Set(HasTargetKey, true);
        }

        /// <summary>
        /// The cache key is the front round's prefab name; an empty queue uses "" and passes a null
        /// projectile to MortarBallistics.Gravity.
        /// </summary>
        private float GetAimGravity()
        {
            var queue = GetQueue();
            var ammo = queue.Count > 0 ? queue[0].Prefab : "";
            if (_aimAmmo != ammo)
            {
                _aimAmmo = ammo;
                var item = queue.Count > 0 ? AmmoCatalog.GetProjectile(AmmoCatalog.GetItem(queue[0])) : null;
                _aimGravity = MortarBallistics.Gravity(item ? item.GetComponent<Projectile>() : null);
            }

            return _aimGravity;
        }

        /// <summary>
        /// Returns true only when the target and eight points around it are in ready areas. The
        /// radius is TargetRadius normally, 10 m during coordinate work, or 5 m with high
        /// precision.
        /// </summary>
        private bool IsTargetLoaded()
        {
            if (!ZoneSystem.instance || !ZNetScene.instance)
            {
                return false;
            }

            var radius = CoordinateBusy || _coordinateSalvo ? 10f * (CoordinateHighPrecision ? 0.5f : 1f) : TargetRadius;
            foreach (var offset in new[] { Vector3.zero, Vector3.forward * radius, Vector3.back * radius, Vector3.left * radius, Vector3.right * radius,
                new Vector3(radius, 0f, radius), new Vector3(radius, 0f, -radius), new Vector3(-radius, 0f, radius), new Vector3(-radius, 0f, -radius) })
            {
                if (!ZNetScene.instance.IsAreaReady(_target + offset))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Refuses non-players, coordinate work, an open map, any controlled mortar, a held press
        /// and a pending entry. After taking ownership, Shift loads ammo; otherwise the entry is
        /// left for UpdatePendingInteraction to decide.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (!(user is Player player) || !_nview || !_nview.IsValid())
            {
                return false;
            }

            if (CoordinateBusy || MortarCoordinateMode.MapOpen)
            {
                return false;
            }

            if (ActiveMortar || hold || _pendingPlayer)
            {
                return false;
            }

            // Ownership is claimed before any ZDO write; if another client keeps it, nothing
            // happens.
            _nview.ClaimOwnership();
            if (!_nview.IsOwner())
            {
                return false;
            }

            MigrateLegacyAmmo();
            if (ZInput.GetKey(KeyCode.LeftShift, true) || ZInput.GetKey(KeyCode.RightShift, true))
            {
                LoadAmmo(player, null);
                return true;
            }

            _pendingPlayer = player;
            _pendingAt = Time.time;
            return true;
        }

        private Player _pendingPlayer;
        private float _pendingAt;

        /// <summary>
        /// Decides the control mode from how long Use is held: released before 0.5 s enters scope
        /// mode, still held at 0.5 s enters first-person mode. Moving over 5 m away or opening a
        /// menu cancels the request.
        /// </summary>
        private void UpdatePendingInteraction()
        {
            if (!_pendingPlayer)
            {
                return;
            }

            var player = _pendingPlayer;
            if (!_nview || !_nview.IsValid() || !player || player.IsDead() || (transform.position - player.transform.position).magnitude > 5f
                || Menu.IsVisible() || InventoryGui.IsVisible() || Console.IsVisible())
            {
                _pendingPlayer = null;
                return;
            }

            var firstPerson = ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");
            if (firstPerson && Time.time - _pendingAt < 0.5f)
            {
                return;
            }

            _pendingPlayer = null;
            EnterControl(player, firstPerson);
        }

        public bool FirstPerson { get; private set; }
        /// <summary>
        /// Falls back to true when there is no ZDO or the key has never been written.
        /// </summary>
        internal bool CoordinateHighPrecision => CoordinateData?.GetBool(CoordinatePrecisionKey, true) ?? true;
        /// <summary>
        /// Busy needs both the active flag and a lease time later than the network clock, so a flag
        /// left behind after its lease ran out does not block.
        /// </summary>
        internal bool CoordinateBusy => _nview && _nview.IsValid() && ZNet.instance && _nview.GetZDO().GetBool(CoordinateActiveKey, false)
            && _nview.GetZDO().GetFloat(CoordinateLeaseKey, 0f) > ZNet.instance.GetTimeSeconds();
        internal ZDO CoordinateData => _nview && _nview.IsValid() ? _nview.GetZDO() : null;
        internal float CoordinateFlightUntil => _coordinateFlightUntil;
        /// <summary>
        /// The owner clears an active flag whose lease has passed, so the stored state matches
        /// CoordinateBusy.
        /// </summary>
        private void UpdateCoordinateLock()
        {
            if (!_nview || !_nview.IsValid() || !_nview.IsOwner() || !ZNet.instance)
            {
                return;
            }
            var zdo = _nview.GetZDO();
            if (zdo.GetBool(CoordinateActiveKey, false) && zdo.GetFloat(CoordinateLeaseKey, 0f) <= ZNet.instance.GetTimeSeconds())
            {
                zdo.Set(CoordinateActiveKey, false);
            }
        }

        /// <summary>
        /// Scope mode needs ammo to enter, while first-person mode may enter empty and reports
        /// missing ammo when firing. The target comes from the ZDO when one was saved and is
        /// finite, otherwise 15 m ahead of the mortar, and is clamped to range.
        /// </summary>
        private void EnterControl(Player player, bool firstPerson)
        {
            if (CoordinateBusy || MortarCoordinateMode.BlocksMapInput)
            {
                return;
            }

            if (!_nview || !_nview.IsValid() || !_nview.IsOwner() || player.IsAttached())
            {
                return;
            }

            if (!_articulation || !_articulation.Muzzle)
            {
                return;
            }

            if (firstPerson && !_articulation.Seat)
            {
                return;
            }

            if (GetQueue().Count == 0 && !firstPerson)
            {
                player.Message(MessageHud.MessageType.Center, MortarText.Get("empty"));
                return;
            }

            // Any other controlled mortar is released before this one takes the static slot.
            if (ActiveMortar)
            {
                ActiveMortar.ExitControl();
            }

            ActiveMortar = this;
            FirstPerson = firstPerson;
            _enteredAt = Time.time;
            var zdo = _nview.GetZDO();
            var defaultTarget = transform.position + transform.forward * 15f;
            var stored = zdo.GetBool(HasTargetKey, false) ? zdo.GetVec3(TargetKey, defaultTarget) : defaultTarget;
            _target = ClampTarget(MortarViewMath.IsFinite(stored) ? stored : defaultTarget);
            _viewDirection = MortarViewMath.Heading(zdo.GetVec3(HeadingKey, transform.forward), _target - transform.position, 4f);
            _target.y = MortarSurface.GetHeight(_target);
            // The saved look is restored before BeginOperator attaches the player, and
            // UpdateDirectAim runs after, so the first prediction uses the seated pose.
            if (FirstPerson) { RestoreDirectLook(player); }
            BeginOperator(player);
            if (FirstPerson) { UpdateDirectAim(player); }
            MortarStreaming.Publish(true);
            player.Message(MessageHud.MessageType.TopLeft, MortarText.Get(FirstPerson ? "direct_help" : "scope_help"));
        }

        /// <summary>
        /// Saves the state of the current mode only if this mortar is active; EndOperator, the mode
        /// reset and hiding the reticle run on every call.
        /// </summary>
        private void ExitControl()
        {
            if (ActiveMortar == this) { MortarStreaming.RetainAim(GetTargetPosition()); }
            if (ActiveMortar == this && !FirstPerson) { SaveTarget(true); }
            if (ActiveMortar == this && FirstPerson) { SaveDirectLook(true); }
            EndOperator();
            if (ActiveMortar == this)
            {
                ActiveMortar = null;
            }

            FirstPerson = false;
            if (_reticle) { _reticle.gameObject.SetActive(false); }
            MortarStreaming.Publish(true);
        }

        /// <summary>
        /// Accepts only bomb items and loads them after taking ownership; legacy rounds are
        /// migrated first so they count against capacity.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (CoordinateBusy || MortarCoordinateMode.MapOpen)
            {
                return false;
            }

            if (!(user is Player player) || !AmmoCatalog.IsBomb(item) || !_nview || !_nview.IsValid())
            {
                return false;
            }

            _nview.ClaimOwnership();
            if (!_nview.IsOwner())
            {
                return false;
            }

            MigrateLegacyAmmo();
            LoadAmmo(player, item);
            return true;
        }

        /// <summary>
        /// A null item means the Shift path: the equipped weapon is used if it is a bomb still in
        /// the inventory, otherwise the first bomb found.
        /// </summary>
        private void LoadAmmo(Player player, ItemDrop.ItemData item)
        {
            var queue = GetQueue();
            if (queue.Count >= AmmoCapacity)
            {
                player.Message(MessageHud.MessageType.Center, MortarText.Get("full", queue.Count, AmmoCapacity));
                return;
            }

            var inventory = player.GetInventory();
            if (item == null)
            {
                var current = player.GetCurrentWeapon();
                item = AmmoCatalog.IsBomb(current) && inventory.GetAllItems().Contains(current) ? current : inventory.GetAllItems().Find(candidate => AmmoCatalog.IsBomb(candidate));
            }

            if (!AmmoCatalog.IsBomb(item))
            {
                player.Message(MessageHud.MessageType.Center, MortarText.Get("no_bombs"));
                return;
            }

            // The round is built before removal, and it is queued only once one item has left the
            // inventory.
            var round = new AmmoRound(item.m_dropPrefab.name, item.m_quality, item.m_variant, item.m_worldLevel);
            if (!inventory.RemoveItem(item, 1))
            {
                return;
            }

            queue.Enqueue(round, AmmoCapacity);
            SaveQueue();
            player.Message(MessageHud.MessageType.Center, MortarText.Get("loaded", Localization.instance.Localize(item.m_shared.m_name), queue.Count, AmmoCapacity));
        }

        /// <summary>
        /// Turns per-type counts stored under "ammo_" keys into queued rounds of quality 1, saving
        /// after each one, then drops whatever no longer fits. With a count of 7, two free slots
        /// and a stack size of 5, two rounds are queued and stacks of 5 and 0 follow... rather,
        /// stacks of 5 and then 0 remain; see the loop below.
        /// </summary>
        private void MigrateLegacyAmmo()
        {
            // Syncs _queue from the ZDO, because the loop below works on the field directly.
            GetQueue();
            var zdo = _nview.GetZDO();
            foreach (var pair in AmmoCatalog.Legacy)
            {
                var key = "ammo_" + pair.Key;
                var count = Mathf.Max(0, zdo.GetInt(key));
                if (count == 0)
                {
                    continue;
                }

                var round = new AmmoRound(pair.Key, 1, 0, 0);
                var item = AmmoCatalog.GetItem(round);
                if (item == null)
                {
                    continue;
                }

                while (count > 0 && _queue.Enqueue(round, AmmoCapacity))
                {
                    SaveQueue();
                    // The stored count drops with each queued round, so an interruption cannot
                    // queue the same round twice.
                    zdo.Set(key, --count);
                }

                // Leftovers are dropped in stacks no larger than the item's stack size, never
                // smaller than 1; a count of 7 with size 5 drops 5, then 2.
                while (count > 0)
                {
                    var amount = Mathf.Min(count, Mathf.Max(1, item.m_shared.m_maxStackSize));
                    item.m_stack = amount;
                    // Drops at 1.5 m above the mortar. If a drop fails, the loop stops and the
                    // count left over is kept for a later try.
                    if (!ItemDrop.DropItem(item, amount, transform.position + Vector3.up * 1.5f, Quaternion.identity))
                    {
                        break;
                    }

                    count -= amount;
                    zdo.Set(key, count);
                }
            }
        }

        /// <summary>
        /// Checks range, ammo, loaded terrain and a usable projectile, then aims, spawns and
        /// launches one shell, and only then removes the round and starts the cooldown.
        /// </summary>
        private bool Fire(Player player)
        {
            // During coordinate work only the volley itself may fire.
            if (CoordinateBusy && !_coordinateSalvo)
            {
                return false;
            }
            if (FirstPerson && !_directReady)
            {
                player.Message(MessageHud.MessageType.Center, MortarText.Get("out_of_range"));
                return false;
            }
            var queue = GetQueue();
            if (queue.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, MortarText.Get("no_ammo"));
                return false;
            }

            if (!IsTargetLoaded())
            {
                player.Message(MessageHud.MessageType.Center, MortarText.Get("loading"));
                return false;
            }

            var next = queue[0];
            var item = AmmoCatalog.GetItem(next);
            var projectile = AmmoCatalog.GetProjectile(item);
            if (!projectile)
            {
                player.Message(MessageHud.MessageType.Center, MortarText.Get("missing_ammo"));
                return false;
            }

            // First-person shots have no scatter, volley shots use the spread prepared for this
            // shot index, and scope shots land at a random point within TargetRadius.
            var dispersion = FirstPerson ? Vector2.zero : _coordinateSalvo ? _coordinateSpread[_coordinateShot] : UnityEngine.Random.insideUnitCircle * TargetRadius;
            var target = _target + new Vector3(dispersion.x, 0f, dispersion.y);
            // Volley targets are not clamped to MaxRange.
            if (!_coordinateSalvo)
            {
                target = ClampTarget(target);
            }

            if (!FirstPerson)
            {
                target.y = MortarSurface.GetHeight(target);
            }

            if (!_articulation || !_articulation.Muzzle)
            {
                Jotunn.Logger.LogError("[Mortar] Не найдены оси новой модели или точка вылета.");
                return false;
            }

            var gravity = FirstPerson ? MortarDirectBallistics.Gravity : MortarBallistics.Gravity(projectile.GetComponent<Projectile>());
            if (FirstPerson)
            {
                // A volley skips re-aiming here, since AimCoordinates has already aimed the
                // barrel.
                _articulation.AimAlong(_directDirection, true);
            }
            else if (!_coordinateSalvo)
            {
                _articulation.AimAt(target, gravity, true);
            }

            var start = _articulation.Muzzle.position;
            Vector3 velocity;
            float travelTime;
            if (FirstPerson)
            {
                velocity = _directDirection * MortarDirectBallistics.Speed;
                // First-person mode replaces the target with the predicted impact, stores it, and
                // checks that area is loaded before firing.
                if (!PredictDirect(start, velocity, gravity, out target, out travelTime))
                {
                    player.Message(MessageHud.MessageType.Center, MortarText.Get("out_of_range"));
                    return false;
                }
                _target = target;
                if (!IsTargetLoaded())
                {
                    player.Message(MessageHud.MessageType.Center, MortarText.Get("loading"));
                    return false;
                }
            }
            else
            {
                velocity = _coordinateSalvo ? MortarBallistics.CoordinateVelocity(start, target, gravity, Time.fixedDeltaTime, out travelTime)
                    : MortarBallistics.Velocity(start, target, gravity, out travelTime);
            }

            // A shot is refused if either the line from the muzzle or the line from the player's
            // eye is blocked, by MortarOperatorSafety's rule.
            if (MortarOperatorSafety.BlocksShot(player, start, velocity.normalized)
                || MortarOperatorSafety.BlocksShot(player, player.GetEyePoint(), velocity.normalized))
            {
                return false;
            }

            var shell = UnityEngine.Object.Instantiate(projectile, start, Quaternion.identity);
            MortarShotAudio.Mark(shell);
            var projectileComponent = shell.GetComponent<Projectile>();
            // Gravity and zero drag match the values used for the velocity, so the shell follows
            // the computed arc.
            projectileComponent.m_gravity = gravity;
            projectileComponent.m_drag = 0f;
            projectileComponent.m_doOwnerRaytest = false;
            projectileComponent.m_canHitWater = true;
            projectileComponent.m_bounceOnWater = false;
            // Dynamite rounds spawn the plugin's impact object on hit with no offset, when one is
            // set.
            if (queue[0].Prefab == "BombDynamite" && MortarPlugin.DynamiteImpact)
            {
                projectileComponent.m_spawnOnHit = MortarPlugin.DynamiteImpact;
                projectileComponent.m_spawnOffset = Vector3.zero;
            }
            var tracker = shell.AddComponent<MortarShell>();
            tracker.Initialize(transform);
            shell.transform.rotation = Quaternion.LookRotation(velocity);

            // Damage, push force and hit flags are copied from the item's shared data so the shell
            // hits like that item.
            var damage = new HitData
            {
                m_damage = item.GetDamage(),
                m_pushForce = item.m_shared.m_attackForce,
                m_backstabBonus = item.m_shared.m_backstabBonus,
                m_blockable = item.m_shared.m_blockable,
                m_dodgeable = item.m_shared.m_dodgeable,
                m_skill = item.m_shared.m_skillType,
                m_toolTier = (short)item.m_shared.m_toolTier,
                m_ranged = true,
                m_variant = (short)item.m_variant
            };
            if (item.m_shared.m_attackStatusEffect && UnityEngine.Random.value < item.m_shared.m_attackStatusEffectChance)
            {
                damage.m_statusEffectHash = item.m_shared.m_attackStatusEffect.NameHash();
            }

            damage.SetAttacker(player);
            // The lifetime is at least travel time plus 5 s, so a long arc is not cut off early.
            projectileComponent.m_ttl = Mathf.Max(projectileComponent.m_ttl, travelTime + 5f);
            // If Setup throws, the spawned shell is destroyed and the error goes on; the round
            // stays queued because removal happens later.
            try
            {
                projectileComponent.Setup(player, velocity, -1f, damage, item, null);
            }
            catch
            {
                ZNetScene.instance.Destroy(shell);
                throw;
            }
            tracker.Track(projectileComponent, start, target, velocity, gravity, travelTime);
            MortarShotAudio.Play(start);

            if (MortarPlugin.MuzzleFire)
            {
                var rotation = _articulation.Muzzle.rotation * Quaternion.FromToRotation(Vector3.up, Vector3.forward);
                UnityEngine.Object.Instantiate(MortarPlugin.MuzzleFire, start, rotation).transform.SetParent(_articulation.Muzzle, true);
            }

            // The round is used up only after a successful launch.
            queue.Dequeue();
            SaveQueue();
            _cooldown = Cooldown;
            // Keeps the impact area loaded for the flight plus 3 s; a volley also extends its
            // flight window by the same time.
            MortarStreaming.Retain(target, travelTime + 3f);
            if (_coordinateSalvo)
            {
                _coordinateFlightUntil = Mathf.Max(_coordinateFlightUntil, Time.time + travelTime + 3f);
            }
            return true;
        }

        /// <summary>
        /// The ground reticle is drawn only in scope mode.
        /// </summary>
        internal void DrawCircle(Camera camera) { if (_reticle && !FirstPerson) { _reticle.Draw(_target, camera); } }
        public string GetHoverText() { return CoordinateBusy ? MortarText.Get("busy") : MortarText.Get("hover", GetQueue().Count, AmmoCapacity); }
        public string GetHoverName() { return MortarText.Get("name"); }
        public float GetHoverOffset() { return 0f; }

        public Vector3 GetTargetPosition() { return _target; }
        /// <summary>
        /// Runs from 1 right after a shot down to 0 when ready.
        /// </summary>
        public float GetCooldownRatio() { return Mathf.Clamp01(_cooldown / Cooldown); }

        /// <summary>
        /// Needs the player within 5 m, no active lease, a cell count within the current limit, a
        /// target inside the grid from origin, and an origin within 10 m of the mortar. Every
        /// queued round must resolve to a projectile, so the volley cannot stop on a missing one.
        /// </summary>
        internal bool BeginCoordinates(Player player, Vector3 origin, Vector3 target, int cells, bool highPrecision)
        {
            if (!player || player.IsDead() || !_nview || !_nview.IsValid() || CoordinateBusy || Vector3.Distance(player.transform.position, transform.position) > 5f
                || cells > CoordinateCells || !MortarCoordinateGrid.Contains(origin, target, cells) || Vector3.Distance(origin, transform.position) > 10f)
            {
                return false;
            }

            _nview.ClaimOwnership();
            if (!_nview.IsOwner() || !_articulation || !_articulation.Muzzle)
            {
                return false;
            }

            MigrateLegacyAmmo();
            var queue = GetQueue();
            if (queue.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, MortarText.Get("load_first"));
                return false;
            }
            for (var i = 0; i < queue.Count; ++i)
            {
                if (!AmmoCatalog.GetProjectile(AmmoCatalog.GetItem(queue[i])))
                {
                    player.Message(MessageHud.MessageType.Center, MortarText.Get("queue_missing"));
                    return false;
                }
            }
            // Manual control ends and any pending entry is dropped, so Update cannot fire or enter
            // control during the volley.
            if (ActiveMortar == this) { ExitControl(); }
            _pendingPlayer = null;
            _target = target;
            _target.y = MortarSurface.GetHeight(target);
            _coordinateFlightUntil = 0f;
            var zdo = _nview.GetZDO();
            zdo.Set(CoordinateOriginKey, origin);
            zdo.Set(CoordinateCellsKey, cells);
            zdo.Set(CoordinatePrecisionKey, highPrecision);
            zdo.Set(CoordinateTargetKey, target);
            // The session id marks this client as the controller; only that client may renew or
            // cancel the lease.
            zdo.Set(CoordinateControllerKey, ZDOMan.GetSessionID());
            zdo.Set(CoordinateActiveKey, true);
            RefreshCoordinates();
            return true;
        }

        /// <summary>
        /// Renews the lease to network time plus 12 s for the controlling session only, taking
        /// ownership back if needed; a false result means this client no longer controls the work.
        /// </summary>
        internal bool RefreshCoordinates()
        {
            var zdo = CoordinateData;
            if (zdo == null || !ZNet.instance || zdo.GetLong(CoordinateControllerKey, 0L) != ZDOMan.GetSessionID())
            {
                return false;
            }
            if (!_nview.IsOwner()) { _nview.ClaimOwnership(); }
            if (!_nview.IsOwner()) { return false; }
            zdo.Set(CoordinateLeaseKey, (float)(ZNet.instance.GetTimeSeconds() + 12d));
            return true;
        }

        /// <summary>
        /// Reads the target from the ZDO and aims with the front round's gravity; it returns
        /// alignment and reports area readiness separately. Expects a valid ZDO and articulation.
        /// </summary>
        internal bool AimCoordinates(out bool loaded)
        {
            _target = CoordinateData.GetVec3(CoordinateTargetKey, Vector3.zero);
            _target.y = MortarSurface.GetHeight(_target);
            _articulation.AimAt(_target, GetAimGravity());
            loaded = IsTargetLoaded();
            return _articulation.IsAligned;
        }

        private Vector2[] _coordinateSpread;
        private int _coordinateShot;
        private float _coordinateFlightUntil;
        /// <summary>
        /// One spread offset is drawn per queued round, and each Fire takes the new front round. If
        /// a shot fails, false is returned and the active flag stays set until its lease runs out;
        /// the finally block always leaves salvo mode.
        /// </summary>
        internal bool CoordinateVolley(Player player)
        {
            var count = GetQueue().Count;
            _coordinateSpread = new Vector2[count];
            for (var i = 0; i < count; ++i)
            {
                _coordinateSpread[i] = MortarCoordinateGrid.Spread(UnityEngine.Random.value, UnityEngine.Random.value, CoordinateHighPrecision);
            }
            _coordinateSalvo = true;
            try
            {
                for (var i = 0; i < count; ++i)
                {
                    _coordinateShot = i;
                    if (!Fire(player)) { return false; }
                }
                CoordinateData.Set(CoordinateActiveKey, false);
                return true;
            }
            finally { _coordinateSalvo = false; _coordinateSpread = null; }
        }

        /// <summary>
        /// Does nothing unless this client still controls the work; otherwise clears the flag and
        /// zeroes the lease.
        /// </summary>
        internal void CancelCoordinates()
        {
            if (!RefreshCoordinates()) { return; }
            CoordinateData.Set(CoordinateActiveKey, false);
            CoordinateData.Set(CoordinateLeaseKey, 0f);
        }

        /// <summary>
        /// AmmoCapacity rescans at most once per second, while CoordinateCells always rescans.
        /// </summary>
        internal int AmmoCapacity { get { RefreshSupport(false); return _supportCapacity; } }
        internal int CoordinateCells { get { RefreshSupport(true); return _supportCells; } }
        private int _supportCapacity = AmmoQueue.Capacity;
        private int _supportCells = MortarCoordinateGrid.Cells;
        private readonly List<Piece> _supportPieces = new List<Piece>();
        private readonly List<Container> _supplyBarrels = new List<Container>();
        /// <summary>
        /// Gathers pieces within 10.01 m, keeps those inside MortarSupportRules.Radius, and
        /// identifies cartography tables and barrel chests by prefab hash. Table count sets the
        /// cell limit and barrel count the capacity; barrels are sorted nearest first for
        /// UpdateSupply.
        /// </summary>
        private void RefreshSupport(bool force)
        {
            if (!force && Time.time < _supportScanAt) { return; }
            _supportScanAt = Time.time + 1f;
            _supportPieces.Clear();
            _supplyBarrels.Clear();
            Piece.GetAllPiecesInRadius(transform.position, 10.01f, _supportPieces);
            var tables = 0;
            var barrels = 0;
            foreach (var piece in _supportPieces)
            {
                if (!piece || Vector3.Distance(piece.transform.position, transform.position) > MortarSupportRules.Radius) { continue; }
                var view = piece.GetComponent<ZNetView>();
                if (!view || !view.IsValid()) { continue; }
                var prefab = view.GetZDO().GetPrefab();
                if (prefab == "piece_cartographytable".GetStableHashCode()) { ++tables; }
                if (prefab == "piece_chest_barrel".GetStableHashCode())
                {
                    var container = piece.GetComponent<Container>();
                    if (container) { ++barrels; _supplyBarrels.Add(container); }
                }
            }
            _supportCapacity = MortarSupportRules.Capacity(barrels);
            _supportCells = MortarSupportRules.Cells(tables);
            _supplyBarrels.Sort((a, b) => (a.transform.position - transform.position).sqrMagnitude.CompareTo((b.transform.position - transform.position).sqrMagnitude));
        }

        private float _supportScanAt;
        private float _supplyAt;
        /// <summary>
        /// Once per second the owner asks each nearby barrel's MortarSupplyBarrel for rounds,
        /// nearest first, until the queue is full; it pauses during a volley or cooldown.
        /// </summary>
        private void UpdateSupply()
        {
            if (Time.time < _supplyAt || !_nview || !_nview.IsValid() || !_nview.IsOwner() || !Player.m_localPlayer
                || Player.m_localPlayer.IsDead() || _coordinateSalvo || _cooldown > 0f)
            {
                return;
            }
            _supplyAt = Time.time + 1f;
            RefreshSupport(true);
            if (GetQueue().Count >= AmmoCapacity) { return; }
            // A copy is iterated because RequestSupply may lead to TakeSupply, which rescans and
            // rebuilds _supplyBarrels.
            foreach (var container in _supplyBarrels.ToArray())
            {
                if (GetQueue().Count >= AmmoCapacity) { break; }
                if (container)
                {
                    var barrel = container.GetComponent<MortarSupplyBarrel>();
                    if (barrel) { barrel.RequestSupply(this, Player.m_localPlayer); }
                }
            }
        }

        /// <summary>
        /// Moves bombs one at a time from an owned, idle barrel within range until the queue is
        /// full or the barrel has none.
        /// </summary>
        internal void TakeSupply(Container container)
        {
            if (!container || !container.IsOwner() || container.IsInUse() || !_nview || !_nview.IsValid() || !_nview.IsOwner()
                || _coordinateSalvo || _cooldown > 0f || Vector3.Distance(transform.position, container.transform.position) > MortarSupportRules.Radius)
            {
                return;
            }
            RefreshSupport(true);
            var queue = GetQueue();
            var inventory = container.GetInventory();
            if (inventory == null) { return; }
            var capacity = AmmoCapacity;
            while (queue.Count < capacity)
            {
                var item = inventory.GetAllItems().Find(candidate => AmmoCatalog.IsBomb(candidate));
                if (item == null) { break; }
                var round = new AmmoRound(item.m_dropPrefab.name, item.m_quality, item.m_variant, item.m_worldLevel);
                // A one-item clone is kept before removal so the item can be returned if the queue
                // refuses the round.
                var backup = item.Clone();
                backup.m_stack = 1;
                if (!inventory.RemoveItem(item, 1)) { break; }
                if (!queue.Enqueue(round, capacity)) { inventory.AddItem(backup); return; }
                SaveQueue();
            }
        }

        /// <summary>
        /// Runs when the piece is destroyed, on the owner only: releases control, migrates legacy
        /// counts, then drops each queued round as one item 0.8 m above the mortar. Rounds whose
        /// item cannot be found are logged and reported as not dropped.
        /// </summary>
        private void DropLoadedAmmo()
        {
            if (!_nview || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }

            if (ActiveMortar == this)
            {
                ExitControl();
            }

            MigrateLegacyAmmo();
            MortarAmmoRecovery.Drain(GetQueue(), round =>
            {
                var item = AmmoCatalog.GetItem(round);
                if (item == null)
                {
                    Jotunn.Logger.LogWarning("[Mortar] Не удалось вернуть недоступный боеприпас: " + round.Prefab);
                    return false;
                }

                item.m_stack = 1;
                return ItemDrop.DropItem(item, 1, transform.position + Vector3.up * 0.8f, Quaternion.identity);
            }, SaveQueue);
        }

        #region First-person operator and direct fire

        /// <summary>
        /// ZDO keys for the saved first-person look and the flag that it exists.
        /// </summary>
        private const string DirectLookKey = "mortar_direct_look_v1", HasDirectLookKey = "mortar_has_direct_look_v1";
        private Transform _operatorAnchor;
        private Vector3 _directDirection;
        private bool _directReady;
        private float _directSaveAt;
        /// <summary>
        /// Coordinate keys are internal so other classes can read the same ZDO entries.
        /// </summary>
        internal const string CoordinateActiveKey = "mortar_coordinate_active", CoordinateControllerKey = "mortar_coordinate_controller",
            CoordinateTargetKey = "mortar_coordinate_target", CoordinateOriginKey = "mortar_coordinate_origin", CoordinateLeaseKey = "mortar_coordinate_lease",
            CoordinateCellsKey = "mortar_coordinate_cells", CoordinatePrecisionKey = "mortar_coordinate_precision";
        /// <summary>
        /// True only inside CoordinateVolley; it changes dispersion, clamping, aiming and the
        /// velocity formula in Fire.
        /// </summary>
        private bool _coordinateSalvo;

        /// <summary>
        /// In first-person mode the anchor is a separate object driven by MortarSeatAttachment at
        /// the seat; in scope mode it is a child of the mortar fixed at the player's pose. The
        /// player's offset from the anchor keeps them in place when attached.
        /// </summary>
        private void BeginOperator(Player player)
        {
            _operator = player;
            _operatorAnchor = new GameObject("MortarOperatorAnchor").transform;
            if (FirstPerson)
            {
                _operatorAnchor.gameObject.AddComponent<MortarSeatAttachment>().Initialize(this, player, _articulation.Seat, _articulation.Muzzle.forward);
            }
            else
            {
                _operatorAnchor.SetParent(transform, true);
                _operatorAnchor.position = player.transform.position;
                _operatorAnchor.rotation = player.transform.rotation;
            }
            var localPosition = _operatorAnchor.InverseTransformPoint(player.transform.position);
            player.AttachStart(_operatorAnchor, gameObject, false, false, GetComponentInParent<Ship>() != null, "attach_chair", localPosition);
            PublishOperator(player);
        }

        private Player _operator;
        private float _operatorPublishAt;
        /// <summary>
        /// Renews, at most every 0.5 s, a lease on the player's own ZDO set to network time plus 3
        /// s, so it lapses about 3 s after updates stop.
        /// </summary>
        private void PublishOperator(Player player)
        {
            if (Time.time < _operatorPublishAt) { return; }
            _operatorPublishAt = Time.time + 0.5f;
            var view = player.GetComponent<ZNetView>();
            if (view && view.IsValid() && view.IsOwner())
            {
                view.GetZDO().Set(MortarOperatorSafety.LeaseKey, (long)ZNet.instance.GetTimeSeconds() + 3L);
            }
        }

        /// <summary>
        /// Restores the camera, clears the lease, detaches the player if attached, and destroys the
        /// anchor; safe to call when nothing was started.
        /// </summary>
        private void EndOperator()
        {
            MortarPlayerCamera.Restore();
            if (_operator)
            {
                var view = _operator.GetComponent<ZNetView>();
                if (view && view.IsValid() && view.IsOwner()) { view.GetZDO().Set(MortarOperatorSafety.LeaseKey, 0L); }
                if (view && view.IsValid() && _operatorAnchor && _operator.IsAttached()) { _operator.AttachStop(); }
            }
            _operator = null;
            _operatorPublishAt = 0f;
            if (_operatorAnchor) { Destroy(_operatorAnchor.gameObject); }
        }

        /// <summary>
        /// Yaw comes from the look vector and pitch is clamped to -15..65 degrees. A look of (0,
        /// 0.5, 0.866) gives yaw 0 and pitch 30, so the barrel points 30 degrees up along +z.
        /// _directReady is false when the predicted arc leaves range or lands nowhere within 20 s.
        /// </summary>
        private void UpdateDirectAim(Player player)
        {
            var look = MortarOperatorPose.Look(player);
            var yaw = Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg;
            var pitch = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(look.y, -1f, 1f)) * Mathf.Rad2Deg, -15f, 65f);
            _directDirection = Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward;
            SaveDirectLook(false);
            _articulation.AimAlong(_directDirection);
            SyncOperatorSeat();
            _directReady = PredictDirect(_articulation.Muzzle.position, _directDirection * MortarDirectBallistics.Speed, MortarDirectBallistics.Gravity, out _target, out _);
        }

        /// <summary>Restores this mortar's saved arc as the player's first-person view.</summary>
        private void RestoreDirectLook(Player player)
        {
            // With no valid saved look, it defaults to the mortar's horizontal forward raised 15
            // degrees (about 0.262 rad).
            var zdo = _nview.GetZDO();
            var saved = zdo.GetBool(HasDirectLookKey, false) ? zdo.GetVec3(DirectLookKey, Vector3.zero) : Vector3.zero;
            if (!MortarDirectBallistics.ValidLook(saved))
            {
                var fallbackRadians = 15f / (180f / Mathf.PI);
                saved = new Vector3(transform.forward.x, 0f, transform.forward.z).normalized * Mathf.Cos(fallbackRadians) + Vector3.up * Mathf.Sin(fallbackRadians);
            }

            saved.Normalize();
            // The player's body yaw and camera pitch are set from the saved vector, then the
            // barrel is aimed with the same clamp as UpdateDirectAim.
            player.SetMouseLookForward(true);
            player.SetLookDir(new Vector3(saved.x, 0f, saved.z), 0f);
            player.SetMouseLook(new Vector2(0f, Mathf.Asin(Mathf.Clamp(saved.y, -1f, 1f)) * Mathf.Rad2Deg));
            var yaw = Mathf.Atan2(saved.x, saved.z) * Mathf.Rad2Deg;
            var pitch = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(saved.y, -1f, 1f)) * Mathf.Rad2Deg, -15f, 65f);
            _directDirection = Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward;
            _articulation.AimAlong(_directDirection, true);
        }

        /// <summary>
        /// Saves the operator's look only in first-person mode on the owner, only when
        /// MortarDirectBallistics accepts it, and unforced at most every 0.5 s.
        /// </summary>
        private void SaveDirectLook(bool force)
        {
            if (!FirstPerson || !_operator || !_nview || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }
            if (!force && Time.time < _directSaveAt)
            {
                return;
            }

            var look = MortarOperatorPose.Look(_operator);
            if (!MortarDirectBallistics.ValidLook(look))
            {
                return;
            }

            _directSaveAt = Time.time + 0.5f;
            var zdo = _nview.GetZDO();
            zdo.Set(DirectLookKey, look.normalized);
            zdo.Set(HasDirectLookKey, true);
        }

        internal void SyncOperatorSeat() { MortarOperatorPose.Sync(_operator); }

        /// <summary>
        /// Steps the arc in 0.1 s ticks for up to 200 ticks (20 s), checking each segment for
        /// colliders and for crossing the water or ground surface. On a hit, time is moved back to
        /// the hit point.
        /// </summary>
        private bool PredictDirect(Vector3 start, Vector3 velocity, float gravity, out Vector3 impact, out float time)
        {
            var previous = start;
            for (var tick = 1; tick <= 200; ++tick)
            {
                time = tick * 0.1f;
                var current = MortarDirectBallistics.Position(start, velocity, gravity, time);
                var horizontal = current - transform.position;
                horizontal.y = 0f;
                // An arc that leaves the horizontal MaxRange (200 m) circle reports a miss, with its
                // impact clamped back onto the circle.
                if (horizontal.sqrMagnitude > MaxRange * MaxRange)
                {
                    impact = ClampTarget(current);
                    return false;
                }
                var segment = current - previous;
                // Mask -5 covers every layer except layer 2, which Unity reserves for Ignore
                // Raycast; triggers are skipped.
                var hits = Physics.RaycastNonAlloc(previous, segment.normalized, _directHits, segment.magnitude, -5, QueryTriggerInteraction.Ignore);
                var nearest = float.MaxValue;
                var nearestPoint = current;
                for (var i = 0; i < hits; ++i)
                {
                    var collider = _directHits[i].collider;
                    // The mortar's own colliders and the operator are ignored, so the shell cannot
                    // hit its launcher or its gunner.
                    if (collider && !collider.transform.IsChildOf(transform)
                        && collider.GetComponentInParent<Player>() != _operator && _directHits[i].distance < nearest)
                    {
                        nearest = _directHits[i].distance;
                        nearestPoint = _directHits[i].point;
                    }
                }
                var water = MortarSurface.GetWaterHeight(current);
                float ground;
                if (!ZoneSystem.instance || !ZoneSystem.instance.GetGroundHeight(current, out ground))
                {
                    // Without a ground height from the zone system, the generator height is used,
                    // or -10000 when there is none.
                    ground = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(current) : -10000f;
                }
                var surface = Mathf.Max(water, ground);
                // A collider hit wins over a surface crossing in the same step. A hit 2 m into an
                // 8 m segment at tick 30 gives time 3.0 - 0.1 × 0.75 = 2.925 s.
                if (nearest < float.MaxValue)
                {
                    impact = nearestPoint;
                    time -= 0.1f * (1f - nearest / Mathf.Max(0.001f, segment.magnitude));
                    return true;
                }
                if (current.y <= surface)
                {
                    // The fraction locates where the segment crosses the surface; from y 12 to y 4
                    // over a surface at 10 it is 0.25, so time goes back by 0.075 s.
                    var t = Mathf.Clamp01((previous.y - surface) / Mathf.Max(0.001f, previous.y - current.y));
                    impact = Vector3.Lerp(previous, current, t);
                    impact.y = surface;
                    time -= 0.1f * (1f - t);
                    return true;
                }
                previous = current;
            }
            // No impact within 20 s counts as a miss, with the last point clamped to range.
            impact = ClampTarget(previous);
            time = 20f;
            return false;
        }
        #endregion
    }
}
