/*
 * Reaches private Player, Character and ZSyncAnimation fields and methods through reflection. It
 * clears ground-contact state and syncs rigidbodies to attach points. It tracks one player in a
 * half-second transfer window that TransferRules uses to decide whether to protect against fall
 * damage. ReleaseMastAnimation clears the mast flag that is sent over the network.
 */
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace CrowsNest
{
 internal static class Native
 {
  private static readonly FieldInfo detachOffset=AccessTools.Field(typeof(Player),"m_detachOffset");
  /// <summary>
  /// Only one player is tracked; each BeginTransfer replaces the previous one and its deadline.
  /// </summary>
  private static Player transferring;
  private static float transferUntil;
  private static readonly FieldInfo altitude=AccessTools.Field(typeof(Character),"m_maxAirAltitude");
  private static readonly FieldInfo lastTouch=AccessTools.Field(typeof(Character),"m_lastGroundTouch");
  private static readonly FieldInfo lastCollider=AccessTools.Field(typeof(Character),"m_lastGroundCollider");
  private static readonly FieldInfo lastBody=AccessTools.Field(typeof(Character),"m_lastGroundBody");
  private static readonly FieldInfo fallTimer=AccessTools.Field(typeof(Character),"m_fallTimer");
  private static readonly FieldInfo animationSync=AccessTools.Field(typeof(Character),"m_zanim");
  private static readonly FieldInfo syncAnimator=AccessTools.Field(typeof(ZSyncAnimation),"m_animator");
  /// <summary>
  /// Open-instance delegate, so ResetGroundContact is called without reflection on each call.
  /// </summary>
  private static readonly System.Action<Character> resetGround=(System.Action<Character>)System.Delegate.CreateDelegate(typeof(System.Action<Character>),AccessTools.Method(typeof(Character),"ResetGroundContact"));
  internal static void Validate()
  {
   // Throws if any field is missing, or if the offset or altitude field has an unexpected type.
   if(detachOffset==null||detachOffset.FieldType!=typeof(Vector3)||altitude==null||altitude.FieldType!=typeof(float)||lastTouch==null||lastCollider==null||lastBody==null||fallTimer==null||animationSync==null||syncAnimator==null)throw new System.MissingFieldException("Player attachment API changed");
  }
  internal static void SetExit(Player p,Vector3 offset){detachOffset.SetValue(p,offset);}
  internal static void BeginTransfer(Player p)
  {
   transferring=p;
   transferUntil=Time.time+.5f;
   ClearGround(p);
  }
  internal static bool ProtectFall(Player p)
  {
   // A null player returns false; otherwise TransferRules decides from the local, riding and
   // transfer flags and the current time against the deadline.
   return p&&TransferRules.Protect(p==Player.m_localPlayer,Nest.LocalRider(p)!=null,p==transferring,Time.time,transferUntil);
  }
  internal static void ClearGround(Player p)
  {
   resetGround(p);
   // The ground timestamp is set to 1, collider and body are cleared and the fall timer is zeroed,
   // so no stale ground contact remains.
   lastTouch.SetValue(p,1f);
   lastCollider.SetValue(p,null);
   lastBody.SetValue(p,null);
   fallTimer.SetValue(p,0f);
   // Max air altitude becomes the current height, so any later fall is measured from here.
   altitude.SetValue(p,p.transform.position.y);
  }
  internal static void SyncAttached(Player p)
  {
   Transform target=p.GetAttachPoint();
   if(!target)return;
   Rigidbody body=p.GetComponent<Rigidbody>();
   // The closest rigidbody above the attach point; its velocity at that point is given to the
   // player, or zero if there is none.
   Rigidbody moving=target.GetComponentInParent<Rigidbody>();
   if(body)
   {
    body.position=target.position;
    body.rotation=target.rotation;
    if(!body.isKinematic)
    {
     body.linearVelocity=moving?moving.GetPointVelocity(target.position):Vector3.zero;
     body.angularVelocity=Vector3.zero;
    }
   }
   ClearGround(p);
  }
  internal static void ResetFall(Player p,Vector3 velocity)
  {
   // Opens the transfer window first, so fall protection covers the velocity set below.
   BeginTransfer(p);
   Rigidbody body=p.GetComponent<Rigidbody>();
   if(body)
   {
    body.position=p.transform.position;
    if(!body.isKinematic)
    {
     body.linearVelocity=velocity;
     body.angularVelocity=Vector3.zero;
    }
   }
   p.ResetCloth();
  }
  internal static void ReleaseMastAnimation(Player p)
  {
   // Acts only for the local player, and only once it is no longer attached.
   if(!p||p!=Player.m_localPlayer||p.IsAttached())return;
   var animation=animationSync.GetValue(p) as ZSyncAnimation;
   if(!animation)return;
   var animator=syncAnimator.GetValue(animation) as Animator;
   if(!animator)return;
   // The raw animator is set to true while the synced value is set to false, so the two are
   // written separately.
   animator.SetBool("attach_mast",true);
   animation.SetBool("attach_mast",false);
   Plugin.Log.LogInfo("Released local and network mast animation.");
  }
 }
}
