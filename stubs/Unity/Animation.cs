// Stand-in for Unity's animation module: animator, clips, controllers and asset bundles as plain holders.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum HumanBodyBones { Hips }

public class AnimationClip : Object
{
    public float length;
    public bool legacy, humanMotion;
}

public class RuntimeAnimatorController : Object
{
    public AnimationClip[] animationClips;
    public string[] stateNames;
}

public class AnimatorOverrideController : RuntimeAnimatorController
{
    List<KeyValuePair<AnimationClip, AnimationClip>> overrides;
    public RuntimeAnimatorController runtimeAnimatorController { get; }
    public AnimatorOverrideController(RuntimeAnimatorController controller)
    {
        runtimeAnimatorController = controller;
        animationClips = controller.animationClips;
        stateNames = controller.stateNames;
        overrides = animationClips.Select(c => new KeyValuePair<AnimationClip, AnimationClip>(c, null)).ToList();
    }
    public int overridesCount => overrides.Count;
    public AnimationClip this[string clipName] => overrides.Find(p => p.Key.name == clipName).Value;
    public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> list) { list.Clear(); list.AddRange(overrides); }
    public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> list) => overrides = list.ToList();
}

public class Animator : Behaviour
{
    readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
    public RuntimeAnimatorController runtimeAnimatorController;
    public bool isHuman, applyRootMotion = true;
    public Vector3 deltaPosition;

    /// <summary>
    /// Unity's StringToHash is stable across runs, while string.GetHashCode in .NET can differ from
    /// one process to the next.
    /// </summary>
    public static int StringToHash(string name) => name.GetHashCode();
    public bool HasState(int layer, int stateID) =>
        runtimeAnimatorController && runtimeAnimatorController.stateNames.Any(s => StringToHash(s) == stateID);
    public Transform GetBoneTransform(HumanBodyBones bone) =>
        GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == bone.ToString());
    public void SetBool(string name, bool value) => bools[name] = value;
    public bool GetBool(string name) => bools.GetValueOrDefault(name);
    /// <summary>
    /// Play does nothing in this stub, unlike Unity, which switches the layer to the given state.
    /// </summary>
    public void Play(int stateNameHash, int layer, float normalizedTime) { }
    public void Update(float deltaTime) { }
}

public class AssetBundle : Object
{
    static readonly List<AssetBundle> loaded = new List<AssetBundle>();
    readonly Dictionary<string, Object> assets;
    // Stands for AssetBundle.LoadFromFile: the bundle is loaded from then on.
    public AssetBundle(Dictionary<string, Object> assets) { this.assets = assets; loaded.Add(this); }
    public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => loaded;
    public bool Contains(string assetName) => assets.ContainsKey(assetName);
    public T LoadAsset<T>(string assetName) where T : Object => assets.GetValueOrDefault(assetName) as T;
}
