using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace CrowsNest.Tests;

public class NestTests : Session
{
    const string UserKey = "tordeno.cn.user", TokenKey = "tordeno.cn.token", LeaseKey = "tordeno.cn.lease";

    [Fact]
    public void PluginStartsWithArtworkAndPatches()
    {
        Assert.Contains("Loaded approved C geometry: 2 parts.", StartLog);
        Assert.Contains("Crow's Nest 0.1.6 ready", StartLog);
        Assert.Contains(AccessTools.Method(typeof(Ship), "Start"), Harmony.GetAllPatchedMethods());
    }

    [Fact]
    public void NestOnLongshipAndDrakkarOnly()
    {
        var longship = Ship();
        var drakkar = Ship("VikingShip_Ashlands", 20f);
        var karve = Ship("Karve", 40f);
        Time.Step(.05f);
        Assert.Contains("Added patched crow's nest to Longship", Output);
        Assert.Contains("Added patched crow's nest to Drakkar", Output);
        Assert.NotNull(drakkar.GetComponent<Nest>());
        Assert.Null(karve.GetComponent<Nest>());
        var root = longship.transform.Find("CN_PatchedNest");
        Assert.NotEmpty(root.GetComponentsInChildren<MeshRenderer>());
        Assert.NotNull(root.GetComponent<NestInteraction>());
        var onboard = longship.transform.Find("OnboardTrigger").GetComponent<BoxCollider>();
        Assert.True(onboard.size.y > 11f);

        UnityEngine.Object.Destroy(longship.GetComponent<Nest>());
        Assert.Equal(4f, onboard.size.y);
        Assert.False(longship.transform.Find("CN_PatchedNest"));
    }

    [Fact]
    public void ShipWithoutOnboardTriggerStaysVanilla()
    {
        var ship = Ship();
        UnityEngine.Object.Destroy(ship.transform.Find("OnboardTrigger").gameObject);
        Time.Step(.05f);
        Assert.Contains("Could not add crow's nest to VikingShip", Output);
        Assert.Null(ship.GetComponent<Nest>());
        Assert.False(ship.transform.Find("CN_PatchedNest"));
        Assert.EndsWith("Hold", Mast(ship).GetHoverText());
    }

    [Fact]
    public void HoverTexts()
    {
        var ship = Ship();
        var karve = Ship("Karve", 40f);
        Lookout(DeckSpot(ship));
        Time.Step(.05f);
        Assert.EndsWith("Climb to crow's nest", Mast(ship).GetHoverText());
        Assert.Equal("Mast\n[<color=yellow><b>E</b></color>] Hold", Mast(karve).GetHoverText());
        Assert.Equal("Crow's nest", Basket(ship).GetHoverText());
    }

    [Fact]
    public void ClimbUpWithTheNativeClip()
    {
        var (ship, player) = Board();
        Mast(ship).Interact(player, false, false);
        Frames(1f);
        Assert.Equal("Crow's nest\nClimbing...", Basket(ship).GetHoverText());
        var controller = (AnimatorOverrideController)player.GetComponentInChildren<Animator>().runtimeAnimatorController;
        Assert.Equal("Climbing Up Wall", controller["Hold The Mast"].name);
        Until(() => Output.Contains("Lookout reached basket."));
        Time.Step(.05f);
        AssertNear(Stand(ship), player.transform.position);
        Assert.Equal(Zdo(player).m_uid, Zdo(ship).GetZDOID(UserKey));
    }

    [Fact]
    public void UseFromTooFarDoesNotClimb()
    {
        var ship = Ship();
        var player = Lookout(DeckSpot(ship, 3.9f));
        Time.Step(.05f);
        Mast(ship).Interact(player, false, false);
        Frames(1f);
        Assert.False(player.IsAttached());
        Assert.Equal(ZDOID.None, Zdo(ship).GetZDOID(UserKey));
    }

    [Fact]
    public void ClimbDownToTheDeckSpot()
    {
        var (ship, player) = Climb();
        Basket(ship).Interact(player, false, false);
        Assert.Equal("Crow's nest\nClimbing...", Basket(ship).GetHoverText());
        Until(() => !player.IsAttached());
        player.Damage(new HitData { m_hitType = HitData.HitType.Fall, m_damage = 10f });
        Frames(1f);
        AssertNear(DeckSpot(ship) + Vector3.up * .1f, player.transform.position);
        Assert.Equal(100f, player.m_health);
        Assert.Equal(ZDOID.None, Zdo(ship).GetZDOID(UserKey));
        Assert.Contains("Lookout returned to deck", Output);
    }

    [Fact]
    public void AnotherLookoutHoldsTheNestUntilTheLeaseLapses()
    {
        var (ship, player) = Board();
        var other = Lookout(Stand(ship), false);
        Zdo(other).SetOwner(2L);
        var zdo = Zdo(ship);
        zdo.Set(UserKey, Zdo(other).m_uid);
        zdo.Set(TokenKey, 7);
        zdo.Set(LeaseKey, LeaseRules.Renew(ZNet.instance.GetTime().Ticks));
        Frames(1f);
        Assert.EndsWith("Occupied</color>", Mast(ship).GetHoverText());
        Mast(ship).Interact(player, false, false);
        Assert.Contains("Crow's nest is occupied.", Output);
        var nest = ship.GetComponent<Nest>();
        AssertNear(nest.RimTarget(true), other.transform.Find("Visual/Armature/Hips/Spine/Spine1/Spine2/LeftShoulder/LeftArm/LeftForeArm/LeftHand").position, .1f);

        Frames(10.5f);
        Assert.EndsWith("Climb to crow's nest", Mast(ship).GetHoverText());
        zdo.Set(LeaseKey, ZNet.instance.GetTime().Ticks + LeaseRules.Duration + LeaseRules.ClockTolerance + 1);
        Assert.EndsWith("Climb to crow's nest", Mast(ship).GetHoverText());
    }

    [Fact]
    public void PulsesKeepTheLeaseUntilAnotherUserTakesIt()
    {
        var (ship, player) = Climb();
        Frames(15f);
        Assert.True(player.IsAttached());
        Assert.True(LeaseRules.Live(Zdo(ship).GetLong(LeaseKey), ZNet.instance.GetTime().Ticks));
        Zdo(ship).Set(UserKey, new ZDOID(2L, 99));
        Frames(.2f);
        Assert.Contains("Lookout reservation ended; returned to deck.", Output);
        Assert.False(player.IsAttached());
        AssertNear(DeckSpot(ship) + Vector3.up * .1f, player.transform.position);
    }

    [Fact]
    public void NoReplyFromAForeignOwner()
    {
        var (ship, player) = Board();
        Zdo(ship).SetOwner(2L);
        Mast(ship).Interact(player, false, false);
        Assert.EndsWith("Waiting for ship...", Mast(ship).GetHoverText());
        Frames(5.5f);
        Assert.Contains("No reply from ship owner.", Output);
        Assert.EndsWith("Climb to crow's nest", Mast(ship).GetHoverText());
    }

    [Fact]
    public void HeldStillAndSafeInTheBasket()
    {
        var (ship, player) = Climb();
        var at = player.transform.position;
        player.SetControls(Vector3.forward, false, false, false, false, false, false, true, false, false, true, false);
        player.GetComponentInChildren<Animator>().deltaPosition = Vector3.forward;
        Frames(.5f);
        Assert.True(player.IsAttached());
        AssertNear(at, player.transform.position);
        player.Damage(new HitData { m_hitType = HitData.HitType.Fall, m_damage = 50f });
        Assert.Equal(100f, player.m_health);
        player.Damage(new HitData { m_hitType = HitData.HitType.EnemyHit, m_damage = 10f });
        Assert.Equal(90f, player.m_health);
        ship.transform.position += new Vector3(5f, 0f, 0f);
        Time.Step(.05f);
        AssertNear(at + new Vector3(5f, 0f, 0f), player.transform.position);
    }

    [Theory]
    [InlineData("logout"), InlineData("quit"), InlineData("death"), InlineData("shutdown"), InlineData("unload")]
    public void LeavingReturnsTheLookoutAndReleasesTheNest(string how)
    {
        var (ship, player) = Climb();
        var zdo = Zdo(ship);
        if (how == "logout") Game.instance.Logout();
        if (how == "quit") typeof(Game).GetMethod("OnApplicationQuit", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Game.instance, null);
        if (how == "death") player.Damage(new HitData { m_hitType = HitData.HitType.EnemyHit, m_damage = 200f });
        if (how == "shutdown") UnityEngine.Object.Destroy(PluginObject);
        var deck = DeckSpot(ship) + Vector3.up * .1f;
        if (how == "unload") UnityEngine.Object.Destroy(ship.gameObject);
        Frames(.2f);
        Assert.False(player.IsAttached());
        AssertNear(deck, player.transform.position);
        Assert.Equal(ZDOID.None, zdo.GetZDOID(UserKey));
    }

    [Fact]
    public void ArmsGripTheRimAndComeBack()
    {
        var (ship, player) = Board();
        var hands = new[] { "Left", "Right" }.Select(side =>
            player.transform.Find($"Visual/Armature/Hips/Spine/Spine1/Spine2/{side}Shoulder/{side}Arm/{side}ForeArm/{side}Hand")).ToArray();
        var before = hands.Select(h => player.transform.InverseTransformPoint(h.position)).ToArray();
        ClimbUp(ship, player);
        Frames(.2f);
        var nest = ship.GetComponent<Nest>();
        AssertNear(nest.RimTarget(true), hands[0].position, .1f);
        AssertNear(nest.RimTarget(false), hands[1].position, .1f);

        Basket(ship).Interact(player, false, false);
        Until(() => !player.IsAttached());
        for (int i = 0; i < 2; i++) AssertNear(before[i], player.transform.InverseTransformPoint(hands[i].position));
    }
}
