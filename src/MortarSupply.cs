/*
 * Lets a mortar take supplies from a nearby barrel container, across clients. A Harmony postfix
 * adds MortarSupplyBarrel to each piece_chest_barrel container. When this client owns the
 * container, RequestSupply takes the supply at once; otherwise it records a pending request and
 * sends an RPC to the owner. The owner checks the request, hands over ZDO ownership and replies
 * with a grant. Update finishes the request once the grant and ownership have both arrived, or
 * drops it after 3 s. MortarSupportRules sets the radius and picks capacity and grid size from
 * barrel and table counts.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MortarMod;

internal static class MortarSupportRules
{
    internal const float Radius = 10f;
    /// <summary>
    /// One or more barrels raise capacity to AmmoQueue.MaxCapacity, while zero keeps
    /// AmmoQueue.Capacity; Cells picks between the two grid sizes the same way using the table
    /// count.
    /// </summary>
    internal static int Capacity(int barrels) { return barrels > 0 ? AmmoQueue.MaxCapacity : AmmoQueue.Capacity; }
    internal static int Cells(int tables) { return tables > 0 ? MortarCoordinateGrid.ExtendedCells : MortarCoordinateGrid.Cells; }
}

// Контейнер может принадлежать другому клиенту. Тогда запрашивается владение его ZDO,
// а изменения содержимого выполняются только у владельца контейнера.
public sealed class MortarSupplyBarrel : MonoBehaviour
{
    /// <summary>
    /// Keyed by the mortar's ZDO ID, so each barrel holds at most one open request per mortar.
    /// </summary>
    private readonly Dictionary<ZDOID, Request> _pending = new Dictionary<ZDOID, Request>();
    private readonly List<ZDOID> _finished = new List<ZDOID>();
    private Container _container;
    private ZNetView _view;

    /// <summary>
    /// Delegates to private Container methods, bound by name.
    /// </summary>
    internal static readonly System.Func<Container, long, bool> CheckAccess =
        AccessTools.MethodDelegate<System.Func<Container, long, bool>>(AccessTools.Method(typeof(Container), "CheckAccess"));
    internal static readonly System.Func<Container, bool> Load =
        AccessTools.MethodDelegate<System.Func<Container, bool>>(AccessTools.Method(typeof(Container), "Load"));

    private void Awake()
    {
        _container = GetComponent<Container>();
        _view = GetComponent<ZNetView>();
        // The RPCs are registered only when the container exists and its network view is valid.
        if (!_container || !_view || !_view.IsValid())
            return;
        _view.Register<ZDOID, long>("MortarSupplyRequest", OnRequest);
        _view.Register<ZDOID>("MortarSupplyGranted", OnGranted);
    }

    internal void RequestSupply(MortarLogic mortar, Player actor)
    {
        // Requires a container that is not open and a player who passes the container's access
        // check. If the container checks guard stones, this position must also pass
        // PrivateArea.CheckAccess.
        if (!_view || !_view.IsValid() || _container.IsInUse() || !CheckAccess(_container, actor.GetPlayerID()) ||
            _container.m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, false, false))
            return;
        // On the owner, Load runs on the container before the mortar takes from it, in the same
        // order as the granted path in Update.
        if (_view.IsOwner())
        {
            Load(_container);
            mortar.TakeSupply(_container);
            return;
        }
        ZDO mortarZdo = mortar.CoordinateData;
        if (mortarZdo == null)
            return;
        // A request for the same mortar that has not yet expired blocks a resend; after 3 s a new
        // request replaces it.
        if (_pending.TryGetValue(mortarZdo.m_uid, out Request old) && Time.time < old.Until)
            return;
        long owner = _view.GetZDO().GetOwner();
        _pending[mortarZdo.m_uid] = new Request { Mortar = mortar, Owner = owner, Until = Time.time + 3f };
        _view.InvokeRPC(owner, "MortarSupplyRequest", mortarZdo.m_uid, actor.GetPlayerID());
    }

    /// <summary>
    /// Runs on the container owner. It grants only if the sender controls a player with that ID and
    /// that player passes the access check. The mortar ZDO must exist, be a Mortar_Prefab, be owned
    /// by the sender and lie within 10 units of the barrel.
    /// </summary>
    private void OnRequest(long sender, ZDOID mortarID, long playerID)
    {
        if (!_view.IsOwner() || _container.IsInUse() || !IsSenderPlayer(sender, playerID) || !CheckAccess(_container, playerID))
            return;
        ZDO mortar = ZDOMan.instance.GetZDO(mortarID);
        if (mortar == null || mortar.GetPrefab() != "Mortar_Prefab".GetStableHashCode() || mortar.GetOwner() != sender ||
            Vector3.Distance(mortar.GetPosition(), transform.position) > MortarSupportRules.Radius)
            return;
        // Владелец контейнера передаёт владение его ZDO запросившему клиенту.
        ZDOMan.instance.ForceSendZDO(sender, _view.GetZDO().m_uid);
        _view.GetZDO().SetOwner(sender);
        // The grant only marks the request; the requester still waits in Update until its own view
        // reports ownership.
        _view.InvokeRPC(sender, "MortarSupplyGranted", mortarID);
    }

    /// <summary>
    /// The player ID must belong to a loaded player whose ZDO the sender owns; if that player is
    /// not loaded on this client, false is returned.
    /// </summary>
    private static bool IsSenderPlayer(long sender, long playerID)
    {
        foreach (Player player in Player.GetAllPlayers())
        {
            ZNetView view = player ? player.GetComponent<ZNetView>() : null;
            if (view && view.IsValid() && view.GetZDO().GetOwner() == sender && player.GetPlayerID() == playerID)
                return true;
        }
        return false;
    }

    /// <summary>
    /// A grant counts only if it comes from the owner the request was sent to and arrives before
    /// the deadline; anything else is ignored.
    /// </summary>
    private void OnGranted(long sender, ZDOID mortarID)
    {
        if (_pending.TryGetValue(mortarID, out Request request) && request.Owner == sender && Time.time < request.Until)
            request.Granted = true;
    }

    /// <summary>
    /// A request ends when its mortar is gone or 3 s pass, or once it is granted and this client
    /// holds ownership. Access is checked again for the local player before supply is taken, and
    /// the request is removed even when that check fails.
    /// </summary>
    private void Update()
    {
        if (!_view || !_view.IsValid())
            return;
        _finished.Clear();
        foreach (KeyValuePair<ZDOID, Request> entry in _pending)
        {
            Request request = entry.Value;
            if (!request.Mortar || Time.time >= request.Until)
            {
                _finished.Add(entry.Key);
                continue;
            }
            if (request.Granted && _view.IsOwner())
            {
                if (!_container.IsInUse() && Player.m_localPlayer &&
                    CheckAccess(_container, Player.m_localPlayer.GetPlayerID()) &&
                    (!_container.m_checkGuardStone || PrivateArea.CheckAccess(transform.position, 0f, false, false)))
                {
                    Load(_container);
                    request.Mortar.TakeSupply(_container);
                }
                _finished.Add(entry.Key);
            }
        }
        foreach (ZDOID id in _finished)
            _pending.Remove(id);
    }

    /// <summary>
    /// Owner is the peer the request went to; Until is the deadline in Time.time seconds.
    /// </summary>
    private sealed class Request
    {
        internal MortarLogic Mortar;
        internal long Owner;
        internal float Until;
        internal bool Granted;
    }
}

[HarmonyPatch(typeof(Container), "Awake")]
public static class MortarSupplyBarrelPatch
{
    /// <summary>
    /// Skips views that are not valid, whose prefab hash cannot be read, and adds the component at
    /// most once per container.
    /// </summary>
    public static void Postfix(Container __instance)
    {
        ZNetView view = __instance.GetComponent<ZNetView>();
        if (view && view.IsValid() && view.GetZDO().GetPrefab() == "piece_chest_barrel".GetStableHashCode() &&
            !__instance.GetComponent<MortarSupplyBarrel>())
            __instance.gameObject.AddComponent<MortarSupplyBarrel>();
    }
}
