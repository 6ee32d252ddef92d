/*
 * Checks the Photon events that possession sends and receives. PhotonNetwork.SentEvents records
 * what this client sent, and PhotonNetwork.Receive injects an event as if another actor had sent
 * it. Without JoinRoom the client counts as offline.
 */
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace DeadPossession.Tests;

/// <summary>The events between players, through the one-client Photon stand-in.</summary>
public class NetworkingTests
{
    /// <summary>
    /// These five codes must equal the codes the plugin uses, or neither sending nor receiving will
    /// match.
    /// </summary>
    private const byte Possession = 171;
    private const byte Move = 172;
    private const byte PossessedHurt = 173;
    private const byte GnomeKilled = 174;
    private const byte PlayerHurt = 175;

    /// <summary>
    /// Returns the content of the last event sent with this code, wrapping a single non-array value
    /// so that it compares as a one-element array. Returns null if no such event was sent.
    /// </summary>
    private static object[] Sent(byte code) =>
        PhotonNetwork.SentEvents.Where(e => e.Code == code).Select(e => e.Content as object[] ?? new[] { e.Content }).LastOrDefault();

    private static int ViewId(EnemyGnome gnome) => PossessionNetworking.PhotonViewOf(gnome).ViewID;

    [Fact]
    public void Multiplayer_APossessionIsSentAndAnotherPlayersIsRecorded()
    {
        Game.Load();
        EnemyGnome spare = Game.Spare();
        // Destroying the spare after joining makes the master spawn a new gnome. The sent events
        // carry the sender's actor and the gnome's view id to Others, then the view id and the
        // body's position.
        Game.JoinRoom(1, master: true);
        Object.Destroy(spare.transform.root.gameObject);
        EnemyGnome gnome = Game.Possess();
        Game.Run(1f);
        Assert.Equal(new object[] { 1, ViewId(gnome) }, Sent(Possession));
        Assert.Equal(ReceiverGroup.Others, PhotonNetwork.SentEvents.First(e => e.Code == Possession).Options.Receivers);
        Assert.Equal(new object[] { ViewId(gnome), Game.Body(gnome).position }, Sent(Move));

        EnemyGnome other = REPOLib.Modules.Enemies.SpawnEnemy(EnemyDirector.instance.enemySetups[0], Vector3.zero, Quaternion.identity, false)[0]
            .GetComponentInChildren<EnemyGnome>();
        // A possession received from actor 2 marks that gnome's root as possessed.
        PhotonNetwork.Receive(Possession, new object[] { 2, ViewId(other) }, 2);
        Assert.True(PossessionNetworking.IsRootPossessed(other.transform.root));
    }

    [Fact]
    public void PossessionRecord_MarksTheSpareAsOwnedUntilCleared()
    {
        Game.Load();
        Game.JoinRoom(1, master: true);
        EnemyGnome spare = Game.Spare();
        PhotonNetwork.Receive(Possession, new object[] { 2, ViewId(spare) }, 2);
        Assert.True(PossessionNetworking.IsRootPossessed(spare.transform.root));
        // A spare owned by another player is skipped, and the log says why. A view id of -1 clears
        // the record.
        Assert.True(Game.Possess() != spare);
        Assert.Equal(1, Game.Count("Spare not ready: owned"));

        PhotonNetwork.Receive(Possession, new object[] { 2, -1 }, 2);
        Assert.False(PossessionNetworking.IsRootPossessed(spare.transform.root));
    }

    [Fact]
    public void MoveEvent_PutsTheGnomesBodyAtThePosition()
    {
        Game.Load();
        EnemyGnome spare = Game.Spare();
        var position = new Vector3(3f, 0f, 7f);
        // The move event is applied even offline.
        PhotonNetwork.Receive(Move, new object[] { ViewId(spare), position }, 2);
        Assert.Equal(position, Game.Body(spare).position);
    }

    [Fact]
    public void PossessedHurt_OnTheHostHurtsTheGnomeAndAnnouncesTheKillForTheSender()
    {
        Game.Load();
        Game.JoinRoom(1, master: true);
        EnemyGnome spare = Game.Spare();
        Transform root = spare.transform.root;
        // The host applies 5 damage (20 to 15) and announces nothing. The next 15 kill the gnome,
        // and the announcement names the sender, actor 2.
        PhotonNetwork.Receive(PossessedHurt, new object[] { ViewId(spare), 5 }, 2);
        Assert.Equal(15, spare.enemy.Health.healthCurrent);
        Assert.Null(Sent(GnomeKilled));

        PhotonNetwork.Receive(PossessedHurt, new object[] { ViewId(spare), 15 }, 2);
        Assert.True(root == null);
        Assert.Equal(new object[] { 2 }, Sent(GnomeKilled));
    }

    [Fact]
    public void Client_SendsItsGnomesHurtToTheHostAndEndsWhenTheKillIsAnnounced()
    {
        Game.Load();
        Game.JoinRoom(2, master: false);
        EnemyGnome gnome = Game.Possess();
        // A non-master client forwards its gnome's damage to the master only. It ends the
        // possession once the master announces the kill for its actor.
        PlayerAvatar.instance.playerHealth.Hurt(4, false);
        Assert.Equal(new object[] { ViewId(gnome), 4 }, Sent(PossessedHurt));
        Assert.Equal(ReceiverGroup.MasterClient, PhotonNetwork.SentEvents.Last(e => e.Code == PossessedHurt).Options.Receivers);

        PhotonNetwork.Receive(GnomeKilled, 2, 1);
        Assert.False(PossessionController.IsPossessing);
    }

    [Fact]
    public void PlayerHurt_IsSentToTheOwnerOfAHitPlayerAndHurtsTheLocalAvatarOnArrival()
    {
        Game.Load();
        Game.JoinRoom(1, master: true);
        Transform body = Game.PossessAndLand();
        PlayerHealth remote = Game.OtherPlayer(body.position + Game.Ahead(), 2);
        // The remote player is not hurt locally. Instead one event carrying 1 damage targets only
        // its owner, and receiving 3 lowers the local health from 100 to 97.
        Game.Press(KeyCode.E);
        Assert.Equal(100, remote.health);
        var sent = PhotonNetwork.SentEvents.Single(e => e.Code == PlayerHurt);
        Assert.Equal(1, sent.Content);
        Assert.Equal(new[] { 2 }, sent.Options.TargetActors);

        Game.Load();
        PhotonNetwork.Receive(PlayerHurt, 3, 2);
        Assert.Equal(97, PlayerAvatar.instance.playerHealth.health);
    }

    [Fact]
    public void Offline_NothingIsSent()
    {
        Game.Load();
        Game.Possess();
        Game.Run(1f, KeyCode.W);
        Game.PressPossessionKey();
        Assert.Empty(PhotonNetwork.SentEvents);
    }
}
