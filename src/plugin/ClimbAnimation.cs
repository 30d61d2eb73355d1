/*
 * Drives a humanoid climbing clip on the player while the owning Nest reports a climb in progress.
 * Each Update asks the Nest for direction and elapsed time. On first use it builds an override
 * controller whose "Hold The Mast" clip is swapped for a climb clip found in the loaded asset
 * bundles, and it plays the mast state at a scrubbed time. LateUpdate shifts the model so the hips
 * keep their recorded height, and the next Update undoes that shift. Stop puts the original
 * controller back.
 */
using UnityEngine;

namespace CrowsNest
{
 /// <summary>
 /// A high order makes Unity run this Update and LateUpdate after components with a lower order in
 /// the same frame.
 /// </summary>
 [DefaultExecutionOrder(9990)]
 public sealed class ClimbAnimation : MonoBehaviour
 {
  private const string ClipPath="Assets/Characters/Player/model/old_PlayerCharacter/PlayerCharacter_01_3@Climbing Up Wall.fbx";
  internal Nest Owner;
  /// <summary>
  /// Full-path hash of the mast state; Prepare requires layer 0 to contain it, and Play and Stop
  /// address it.
  /// </summary>
  private static readonly int state=Animator.StringToHash("Base Layer.HoldMast");
  /// <summary>
  /// Cached across all instances; stays null until a humanoid clip loads, and ReleaseClip clears
  /// it.
  /// </summary>
  private static AnimationClip clip;
  private Player player;
  private Animator animator;
  private RuntimeAnimatorController original;
  private AnimatorOverrideController temporary;
  private bool rootMotion;
  /// <summary>
  /// Once set, Prepare returns false at once for the rest of this component's life.
  /// </summary>
  private bool failed;
  private Transform hips;
  private Vector3 visualPosition;
  private float hipHeight;
  /// <summary>
  /// True only between a LateUpdate shift and the next RestoreOffset.
  /// </summary>
  private bool offsetApplied;
  private void Awake(){player=GetComponent<Player>();}
  /// <summary>
  /// Takes the first loaded bundle that returns a non-null clip, then rejects legacy or
  /// non-humanoid clips by clearing the cache.
  /// </summary>
  private static AnimationClip LoadClip()
  {
   if(clip)return clip;
   try
   {
    foreach(AssetBundle bundle in AssetBundle.GetAllLoadedAssetBundles())
    {
     if(!bundle.Contains(ClipPath))continue;
     clip=bundle.LoadAsset<AnimationClip>(ClipPath);
     if(clip)break;
    }
    if(!clip||clip.legacy||!clip.humanMotion)
    {
     Plugin.Log.LogWarning("Native climbing asset is missing or not humanoid.");
     clip=null;
    }
    else Plugin.Log.LogInfo("Loaded native climb: "+clip.name+" ("+clip.length+" seconds).");
   }
   catch(System.Exception e){Plugin.Log.LogWarning("Cannot load native climbing animation: "+e.Message);}
   return clip;
  }
  internal bool Prepare()
  {
   // Already prepared: returns true without rebuilding anything.
   if(temporary)return true;
   if(failed)return false;
   try
   {
    animator=GetComponentInChildren<Animator>();
    AnimationClip climb=LoadClip();
    if(!animator||!animator.isHuman||!animator.runtimeAnimatorController||!climb||!animator.HasState(0,state))
     throw new System.InvalidOperationException("Climb clip/current humanoid mast state unavailable");
    original=animator.runtimeAnimatorController;
    temporary=new AnimatorOverrideController(original);
    // The list is sized to overridesCount and GetOverrides fills it with every original clip and
    // its current override.
    var pairs=new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<AnimationClip,AnimationClip>>(temporary.overridesCount);
    temporary.GetOverrides(pairs);
    bool replaced=false;
    // Every entry whose key is named "Hold The Mast" gets the climb clip; if none matches, Prepare
    // fails.
    for(int i=0;i<pairs.Count;i++)
     if(pairs[i].Key&&pairs[i].Key.name=="Hold The Mast")
     {
      pairs[i]=new System.Collections.Generic.KeyValuePair<AnimationClip,AnimationClip>(pairs[i].Key,climb);
      replaced=true;
     }
    if(!replaced)throw new System.InvalidOperationException("Native Hold The Mast clip not found in player controller");
    temporary.ApplyOverrides(pairs);
    // Recorded before the swap so Stop and RestoreOffset can restore them; hipHeight is the hips'
    // height in player space.
    rootMotion=animator.applyRootMotion;
    hips=animator.GetBoneTransform(HumanBodyBones.Hips);
    visualPosition=animator.transform.localPosition;
    hipHeight=player.transform.InverseTransformPoint(hips.position).y;
    return true;
   }
   catch(System.Exception e)
   {
    failed=true;
    // Stop clears any partly built override so the animator keeps its original controller.
    Stop();
    Plugin.Log.LogWarning("Climb animation unavailable: "+e.Message);
    return false;
   }
  }
  private void Update()
  {
   RestoreOffset();
   if(!Owner||!Owner.ClimbState(player,out bool downward,out float elapsed)){Stop();return;}
   if(!Prepare())return;
   if(animator.runtimeAnimatorController!=temporary)
   {
    // If another controller was assigned, the climb gives up for good rather than replace it.
    if(animator.runtimeAnimatorController!=original){Stop();failed=true;return;}
    animator.applyRootMotion=false;
    animator.runtimeAnimatorController=temporary;
   }
   // With a 2 s clip, elapsed 3 gives 1.5, which wraps to 0.5; elapsed 0.5 gives 0.25, or 0.75
   // when downward. The 0.1 floor keeps the divisor above zero.
   float normalized=Mathf.Repeat(elapsed/Mathf.Max(.1f,clip.length),1f);
   animator.Play(state,0,downward?1-normalized:normalized);
  }
  private void LateUpdate()
  {
   if(!animator||!temporary||animator.runtimeAnimatorController!=temporary||!hips)return;
   float current=player.transform.InverseTransformPoint(hips.position).y;
   // If hipHeight is 1.0 and the hips now sit at 0.8, the model moves 0.2 along the player's up.
   animator.transform.position+=player.transform.up*(hipHeight-current);
   offsetApplied=true;
  }
  private void RestoreOffset(){if(offsetApplied&&animator)animator.transform.localPosition=visualPosition;offsetApplied=false;}
  internal void Stop()
  {
   RestoreOffset();
   if(animator&&temporary&&animator.runtimeAnimatorController==temporary)
   {
    // Read before the swap, because the original controller's parameters are separate.
    bool active=animator.GetBool("attach_mast");
    animator.runtimeAnimatorController=original;
    animator.applyRootMotion=rootMotion;
    if(active&&animator.isActiveAndEnabled)
    {
     animator.SetBool("attach_mast",true);
     // Re-enters the mast state at its start, and Update(0) evaluates that pose this frame.
     animator.Play(state,0,0f);
     animator.Update(0f);
    }
   }
   if(temporary)Destroy(temporary);
   temporary=null;
   original=null;
  }
  /// <summary>
  /// The next LoadClip scans the bundles again.
  /// </summary>
  internal static void ReleaseClip(){clip=null;}
  private void OnDisable(){Stop();}
  private void OnDestroy(){Stop();}
 }
}
