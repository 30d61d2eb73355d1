// Stand-in for the game's scene and the prefabs that the plug-in meets, built once here and spawned as the game does:
// ZNet and ZNetScene holding the fermenter, the Longship, Drakkar and an unsupported Karve, and the player with its rig,
// controller and the loaded bundle that holds the climb clip.
using System.Collections.Generic;
using UnityEngine;

public static class Prefabs
{
    public const float Deck = 1f;

    public static void World()
    {
        var scene = new GameObject("_NetScene");
        scene.AddComponent<ZNet>();
        scene.AddComponent<ZNetScene>().m_prefabs.Add(Fermenter());
        scene.AddComponent<Game>();
        new AssetBundle(new Dictionary<string, Object> {
            ["Assets/Characters/Player/model/old_PlayerCharacter/PlayerCharacter_01_3@Climbing Up Wall.fbx"] =
                new AnimationClip { name = "Climbing Up Wall", length = 1.2f, humanMotion = true } });
    }

    static GameObject Fermenter()
    {
        var fermenter = new GameObject("fermenter");
        Child(fermenter.transform, "model", Vector3.zero).gameObject.AddComponent<MeshRenderer>().sharedMaterial =
            new Material("fermenter_mat", "_MainTex", "_Color", "_BumpMap", "_MetallicTex");
        return fermenter;
    }

    // A hull whose top is the deck, the onboard trigger, and the mast holdfast with its attach point at the mast foot.
    public static Ship SpawnShip(string prefab, Vector3 position)
    {
        var ship = new GameObject(prefab);
        ship.transform.position = position;
        ship.AddComponent<Rigidbody>();
        var hull = ship.AddComponent<BoxCollider>();
        hull.center = new Vector3(0f, Deck / 2f, 0f);
        hull.size = new Vector3(4f, Deck, 16f);
        var onboard = Child(ship.transform, "OnboardTrigger", Vector3.zero).gameObject.AddComponent<BoxCollider>();
        onboard.isTrigger = true;
        onboard.center = new Vector3(0f, 2f, 0f);
        onboard.size = new Vector3(5f, 4f, 17f);
        var mast = Child(ship.transform, "mast", new Vector3(0f, Deck, 0f)).gameObject.AddComponent<Chair>();
        mast.m_attachAnimation = "attach_mast";
        mast.m_attachPoint = Child(mast.transform, "attachpoint", new Vector3(0f, 0f, .4f));
        ship.AddComponent<ZNetView>();
        return ship.AddComponent<Ship>();
    }

    public static Player SpawnPlayer(Vector3 position, bool local = true)
    {
        var go = new GameObject("Player");
        go.transform.position = position;
        var visual = Child(go.transform, "Visual", Vector3.zero);
        var animator = visual.gameObject.AddComponent<Animator>();
        animator.isHuman = true;
        animator.runtimeAnimatorController = new RuntimeAnimatorController {
            animationClips = new[] { new AnimationClip { name = "Hold The Mast" } }, stateNames = new[] { "Base Layer.HoldMast" } };
        var hips = Child(Child(visual, "Armature", Vector3.zero), "Hips", new Vector3(0f, 1f, 0f));
        var chest = Child(Child(Child(hips, "Spine", new Vector3(0f, .1f, 0f)), "Spine1", new Vector3(0f, .15f, 0f)), "Spine2", new Vector3(0f, .15f, 0f));
        foreach (var (side, x) in new[] { ("Left", -1f), ("Right", 1f) })
        {
            var arm = Child(Child(chest, side + "Shoulder", new Vector3(x * .08f, .1f, 0f)), side + "Arm", new Vector3(x * .1f, 0f, 0f));
            var hand = Child(Child(arm, side + "ForeArm", new Vector3(0f, -.3f, 0f)), side + "Hand", new Vector3(0f, -.28f, 0f));
            Child(hand, side + "HandMiddle1", new Vector3(0f, -.09f, 0f));
            Child(hand, side + "HandIndex1", new Vector3(0f, -.08f, .03f));
            Child(hand, side + "HandPinky1", new Vector3(0f, -.07f, -.03f));
        }
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<CapsuleCollider>();
        go.AddComponent<ZSyncAnimation>();
        var player = go.AddComponent<Player>();
        if (local) Player.m_localPlayer = player;
        return player;
    }

    static Transform Child(Transform parent, string name, Vector3 localPosition)
    {
        var child = new GameObject(name).transform;
        child.SetParent(parent, false);
        child.localPosition = localPosition;
        return child;
    }
}
