/*
 * Checks what other players see of an angler: catch news carried over the routed "VDW_Landed"
 * call, and a remote angler's bobber and splashes. A "peer" command stands in another player at a
 * given distance, and later peer commands move him. Fresh removes every player but the local one
 * before the fixture is reset, so peers from earlier tests cannot answer.
 */
using System;
using System.Linq;
using DeepWatersHost;
using UnityEngine;
using ValheimDeepWaters;
using Xunit;
using Object = UnityEngine.Object;

namespace DeepWatersTests;

[Collection("game")]
public sealed class OtherPlayersTests(GameFixture fixture)
{
    private static Player Me => Player.m_localPlayer;

    // A fresh bag and nobody else about.
    private GameSession Fresh()
    {
        // Object.Destroy removes the objects at the end of the frame, and the list copy keeps the
        // player enumeration stable while the loop runs.
        foreach (var p in Player.GetAllPlayers().Where(p => p != Me).ToList()) Object.Destroy(p.gameObject);
        return fixture.Fresh();
    }

    [Fact]
    public void CatchNewsReachesPlayersWithin50MetresButNeverTheCatcher()
    {
        var game = Fresh();
        var rpcs = ZRoutedRpc.instance.m_functions;
        // Routed handlers are stored under the stable hash of the call name. The real handler is
        // wrapped so the test can record the sender and then pass the call on, and normal handling
        // still happens.
        int hash = "VDW_Landed".GetStableHashCode();
        var real = rpcs[hash];
        long from = 0;
        rpcs[hash] = new Action<long, string, Vector3>((sender, text, at) => { from = sender; real.DynamicInvoke(sender, text, at); });
        string own = "";
        // A cast does not always end in a catch, so up to three tries are made.
        try { for (int i = 0; i < 3 && !own.Contains("Caught Perch!"); i++) own += FishingTests.CatchOne(game, "perch"); }
        finally { rpcs[hash] = real; }
        Assert.Contains("Caught Perch!", own);
        Assert.Equal(ZNet.GetUID(), from); // his own news came back to him...
        Assert.DoesNotContain(" landed a ", own); // ...and was dropped

        game.Run("peer Bjorn 10");
        // At 10 m Bjorn is inside the 50 m range, so his news is shown in the top-left corner.
        Assert.Contains("[TopLeft] Bjorn landed a 2.1 kg Perch!", game.Run("peer Bjorn send VDW_Landed Bjorn landed a 2.1 kg Perch!"));
        // At 80 m he is outside the range, and his next news must not be shown.
        game.Run("peer Bjorn 80");
        Assert.DoesNotContain("landed", game.Run("peer Bjorn send VDW_Landed Bjorn landed a 3 kg Pike!"));
    }

    [Fact]
    public void ARemoteAnglersLineIsDrawnFromHisZdoAndHisSplashesAreNotSentOutAgain()
    {
        var game = Fresh();
        FishingTests.RodReady(game);
        foreach (var line in new[] { "hold Attack", "wait 1", "release Attack", "wait 2" }) game.Run(line);
        var mine = FishingController.HandSession.Bobber;
        // A snapshot of the bobbers already present, so Others returns only the ones created for a
        // peer.
        var there = Object.FindObjectsOfType<BobberVisual>();
        BobberVisual[] Others() => Object.FindObjectsOfType<BobberVisual>().Except(there).ToArray();
        Assert.Contains("VDW_Bobber", game.Run("peer Astrid 10"));
        var his = Assert.Single(Others());
        Assert.True(Vector3.Distance(his.Position, mine.Position) < 1f);

        // A splash of ours is carried to his ZDO (the link copies our keys) and replayed from there: played, not sent out again.
        var zdo = Me.GetComponent<ZNetView>().GetZDO();
        // The count is kept above the low four bits of vdw_ang_fx. For example, a stored value of
        // 0x35 shifted right by 4 gives a count of 3.
        int Sent() => zdo.GetInt("vdw_ang_fx") >> 4;
        FishingFx.FishSplash(mine.Position, 1f);
        int sent = Sent();
        game.Run("wait 1");
        // In the second after our own splash, the count may rise by at most two.
        Assert.InRange(Sent() - sent, 0, 2);

        // At 100 m Astrid's bobber visual is removed.
        game.Run("peer Astrid 100");
        Assert.Empty(Others());
    }
}
