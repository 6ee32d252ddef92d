/*
 * Carries possession state between players as custom Photon events: each public method raises one
 * event, and OnEvent, registered by Setup, handles all five. A possessing client broadcasts which
 * gnome it holds and where it moves, and the other clients record that in possessedRoots and move
 * the gnome. Damage to a possessed gnome goes to the master client, which applies it and tells the
 * others when that actor's gnome has died. Event content is an object array or a single int,
 * depending on the code.
 */
using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace DeadPossession;

/// <summary>
/// The events between players, raised through Photon. Every send is
/// skipped when the player is not in a room.
/// </summary>
public static class PossessionNetworking
{
    /// <summary>
    /// Photon reserves codes from 200 up, so custom events stay below that, and OnEvent reads any
    /// event with one of these codes as its own.
    /// </summary>
    private const byte PossessionEvent = 171;
    private const byte MoveEvent = 172;
    private const byte PossessedHurtEvent = 173;
    private const byte GnomeKilledEvent = 174;
    private const byte PlayerHurtEvent = 175;

    /// <summary>Each other player's possessed root, by actor number.</summary>
    private static readonly Dictionary<int, Transform> possessedRoots = new Dictionary<int, Transform>();

    /// <summary>
    /// Each call adds the handler again, so calling Setup twice would handle every event twice.
    /// </summary>
    public static void Setup() => PhotonNetwork.NetworkingClient.EventReceived += OnEvent;

    /// <summary>The PhotonView of the gnome's EnemyParent, or null.</summary>
    public static PhotonView PhotonViewOf(EnemyGnome gnome)
    {
        // Any missing link in the chain, from the gnome to its root, parent or view, gives null
        // instead of an exception.
        Transform root = gnome != null ? PossessionBehavior.RootOf(gnome) : null;
        EnemyParent parent = root != null ? root.GetComponent<EnemyParent>() : null;
        // Traverse reads the field by name through reflection, so the read works whatever the
        // field's access level.
        return parent != null ? Traverse.Create(parent).Field("photonView").GetValue<PhotonView>() : null;
    }

    /// <summary>
    /// ContainsValue scans every entry, because the map is keyed by actor number and not by root.
    /// </summary>
    public static bool IsRootPossessed(Transform root) => root != null && possessedRoots.ContainsValue(root);

    /// <summary>The other players record the actor's possessed root, or
    /// clear it when gnome is null.</summary>
    public static void BroadcastPossession(int actor, EnemyGnome gnome)
    {
        PhotonView view = PhotonViewOf(gnome);
        // Without a view the ID sent is -1, which finds no view on the receiver, so OnEvent
        // removes that actor's entry; this is how a release is signalled.
        Send(PossessionEvent, new object[] { actor, view != null ? view.ViewID : -1 }, ReceiverGroup.Others);
    }

    public static void BroadcastMove(int viewId, Vector3 position) =>
        Send(MoveEvent, new object[] { viewId, position }, ReceiverGroup.Others);

    /// <summary>The host, which owns the enemy state, applies the hurt.</summary>
    public static void SendPossessedHurt(EnemyGnome gnome, int damage)
    {
        PhotonView view = PhotonViewOf(gnome);
        // A gnome with no view sends nothing, so that damage is dropped.
        if (view != null) Send(PossessedHurtEvent, new object[] { view.ViewID, damage }, ReceiverGroup.MasterClient);
    }

    public static void BroadcastPossessedGnomeKilled(int actor) => Send(GnomeKilledEvent, actor, ReceiverGroup.Others);

    /// <summary>The target player's client hurts its own avatar.</summary>
    public static void SendPossessedPlayerHurt(int actor, int damage)
    {
        // This send names a target actor instead of a ReceiverGroup, so it cannot go through Send
        // and repeats the room check itself.
        if (!PhotonNetwork.InRoom) return;
        PhotonNetwork.RaiseEvent(PlayerHurtEvent, damage,
            new RaiseEventOptions { TargetActors = new[] { actor } }, SendOptions.SendReliable);
    }

    private static void Send(byte code, object content, ReceiverGroup receivers)
    {
        if (!PhotonNetwork.InRoom) return;
        PhotonNetwork.RaiseEvent(code, content, new RaiseEventOptions { Receivers = receivers }, SendOptions.SendReliable);
    }

    private static void OnEvent(EventData photonEvent)
    {
        // This is null for the two single-int events (GnomeKilledEvent and PlayerHurtEvent), so
        // those cases read CustomData directly.
        object[] data = photonEvent.CustomData as object[];
        switch (photonEvent.Code)
        {
            case PossessionEvent:
            {
                PhotonView view = PhotonView.Find((int)data[1]);
                if (view != null) possessedRoots[(int)data[0]] = view.transform;
                else possessedRoots.Remove((int)data[0]);
                break;
            }
            case MoveEvent:
            {
                PhotonView view = PhotonView.Find((int)data[0]);
                if (view == null) break;
                Rigidbody body = view.GetComponentInChildren<Rigidbody>();
                (body != null ? body.transform : view.transform).position = (Vector3)data[1];
                break;
            }
            case PossessedHurtEvent:
            {
                // Only the master owns enemy state, so every other client ignores this event.
                if (!PhotonNetwork.IsMasterClient) break;
                PhotonView view = PhotonView.Find((int)data[0]);
                EnemyGnome gnome = view != null ? view.GetComponentInChildren<EnemyGnome>() : null;
                if (gnome == null) break;
                PossessionBehavior.ApplyNetworkedPossessedHurt(gnome, (int)data[1]);
                // Sender is the possessing player who reported the hit. For example, if actor 2's
                // report leaves the gnome at 0 HP, the others receive actor 2 and drop that root.
                if (PossessionBehavior.GnomeHealthCurrent(gnome) <= 0)
                    BroadcastPossessedGnomeKilled(photonEvent.Sender);
                break;
            }
            case GnomeKilledEvent:
            {
                int actor = (int)photonEvent.CustomData;
                possessedRoots.Remove(actor);
                // Only the player whose gnome died ends possession, while every client drops the
                // root.
                if (actor == PhotonNetwork.LocalPlayer.ActorNumber) PossessionBehavior.EndPossessionNetworked();
                break;
            }
            case PlayerHurtEvent:
            {
                PlayerAvatar avatar = PlayerAvatar.instance;
                if (avatar != null && avatar.playerHealth != null)
                    avatar.playerHealth.Hurt((int)photonEvent.CustomData, false);
                break;
            }
        }
    }
}
