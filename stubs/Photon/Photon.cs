// Stand-in for Photon PUN: one client with no server behind it. It is
// offline until the host or a test sets the room state. A raised event is
// kept in SentEvents, and reaches this client's own handlers only when its
// receivers include this client; Receive hands the handlers an event as if
// another actor had sent it.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static Room CurrentRoom { get; set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient { get; set; }
        public static Player LocalPlayer { get; set; } = new Player(-1);
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();

        /// <summary>The stand-in's own: the events this client raised, oldest first.</summary>
        public static List<(byte Code, object Content, RaiseEventOptions Options)> SentEvents { get; } =
            new List<(byte, object, RaiseEventOptions)>();

        public static void Destroy(PhotonView targetView) => UnityEngine.Object.Destroy(targetView.gameObject);

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions,
            SendOptions sendOptions)
        {
            if (!InRoom) return false;
            SentEvents.Add((eventCode, eventContent, raiseEventOptions));
            bool toSelf = raiseEventOptions.TargetActors != null
                ? raiseEventOptions.TargetActors.Contains(LocalPlayer.ActorNumber)
                : raiseEventOptions.Receivers == ReceiverGroup.All
                    || (raiseEventOptions.Receivers == ReceiverGroup.MasterClient && IsMasterClient);
            if (toSelf) Receive(eventCode, eventContent, LocalPlayer.ActorNumber);
            return true;
        }

        /// <summary>The stand-in's own: an event arrives as if actor sender had raised it.</summary>
        public static void Receive(byte eventCode, object eventContent, int sender) =>
            NetworkingClient.Dispatch(new EventData { Code = eventCode, CustomData = eventContent, Sender = sender });
    }

    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        private static int lastViewId;

        public int ViewID { get; private set; }
        public Player Owner { get; set; }

        public static PhotonView Find(int viewID) =>
            views.TryGetValue(viewID, out PhotonView view) && view != null ? view : null;

        private void Awake()
        {
            ViewID = ++lastViewId;
            views[ViewID] = this;
        }
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber) => ActorNumber = actorNumber;
        public int ActorNumber { get; }
    }

    public class Room
    {
        public Room(int playerCount) => PlayerCount = playerCount;
        public int PlayerCount { get; }
    }

    public enum ReceiverGroup
    {
        Others,
        All,
        MasterClient
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        internal void Dispatch(EventData photonEvent) => EventReceived?.Invoke(photonEvent);
    }
}

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public object CustomData { get; set; }
        public int Sender { get; set; }
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}
