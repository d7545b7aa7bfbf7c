/*
 * Tests the fishing boat on open water. WithBoat builds one boat free of cost, hands it to a test
 * and, whatever the test does, detaches the player and destroys the boat. Seated tells whether the
 * player sits aboard and whether that seat is the rowing bench. The tests row and steer, log out
 * aboard, fish from the passenger seat and check which fittings seat the player.
 */
using System.Linq;
using DeepWatersHost;
using UnityEngine;
using ValheimDeepWaters;
using Xunit;

namespace DeepWatersTests;

[Collection("game")]
public sealed class FishingBoatTests(GameFixture fixture)
{
    // A fishing boat built on the water ahead; the player gets off and it goes at the end.
    private static void WithBoat(GameFixture fixture, System.Action<GameSession, Ship> play)
    {
        var game = fixture.Fresh();
        game.Run("go water");
        // nocost is toggled on for this one build and toggled back off so later builds cost again.
        game.Run("nocost");
        game.Run("build VDW_FishingBoat");
        game.Run("nocost");
        // Single also checks that exactly one boat with oars exists.
        var boat = Object.FindObjectsOfType<FishingBoatOars>().Single().GetComponent<Ship>();
        try { play(game, boat); }
        finally
        {
            // The player is freed from the boat's controls and any seat before the boat is
            // destroyed under him.
            Player.m_localPlayer.StopDoodadControl();
            Player.m_localPlayer.AttachStop();
            Object.DestroyImmediate(boat.gameObject);
        }
    }

    private static bool Seated(out bool atOars) => FishingBoatOars.Seated(Player.m_localPlayer, out atOars);

    [Fact]
    public void RowedOutTheBoatTurnsAndACatchAboardGoesIntoTheBag()
    {
        WithBoat(fixture, (game, boat) =>
        {
            game.Run("use ship_controls");
            Assert.True(Seated(out bool atOars) && atOars);
            Vector3 from = boat.transform.position, ahead = boat.transform.forward;
            game.Run("hold Forward"); game.Run("wait 2"); game.Run("release Forward");
            // The boat moved more than 2 units along its starting heading while Forward was held.
            Assert.True(Vector3.Dot(boat.transform.position - from, ahead) > 2f);
            game.Run("press Forward"); // it only rows: no faster than slow
            Assert.Equal(Ship.Speed.Slow, boat.GetSpeedSetting());
            float heading = boat.transform.eulerAngles.y;
            game.Run("hold Right"); game.Run("wait 2"); game.Run("release Right");
            // Holding Right turns the heading by between 5 and 90 degrees.
            Assert.InRange(boat.transform.eulerAngles.y - heading, 5f, 90f);

            game.Run("logout");
            // The logout point, in the boat's own space, lies on the deck: 0.4 up and within 1.5
            // of the middle along its length.
            Vector3 deck = boat.transform.InverseTransformPoint(Game.instance.m_playerProfile.m_logoutPoint);
            Assert.Equal(0.4f, deck.y, 2);
            Assert.InRange(deck.z, -1.5f, 1.5f);

            game.Run("press Backward");
            game.Run("use vdw_passenger_seat");
            string seen = FishingTests.Land(FishingTests.RodReady(game), "perch");
            Assert.Contains("Caught Perch", seen);
            string perch = ContentRegistry.FishItems["perch"].GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            // The perch in the bag carries a weight, so the catch from the passenger seat reached
            // the bag and not the water.
            Assert.Contains(Player.m_localPlayer.GetInventory().GetAllItems(), i => i.m_shared.m_name == perch && i.m_customData.ContainsKey("vdw_weight_kg"));
        });
    }

    [Fact]
    public void OnlyTheRowingBenchRowsAndTheHoldfastIsNoSeat()
    {
        WithBoat(fixture, (game, boat) =>
        {
            Assert.False(Seated(out _));
            game.Run("use vdw_passenger_seat");
            Assert.True(Seated(out bool atOars) && !atOars);
            Vector3 from = boat.transform.position;
            game.Run("hold Forward"); game.Run("wait 1"); game.Run("release Forward");
            // From the passenger seat, holding Forward leaves the boat exactly where it was.
            Assert.Equal(from, boat.transform.position);
            game.Run("use vdw_bow_holdfast");
            // The holdfast attaches the player, yet Seated still reports that he is not sitting.
            Assert.True(Player.m_localPlayer.IsAttached());
            Assert.False(Seated(out _));
        });
    }
}
