/*
 * Adds a climbable lookout basket to supported ships and makes sure only one player occupies it at
 * a time across peers. A local player who wants to climb sends a request RPC with a fresh token to
 * the ship's ZDO owner. The owner stores the user, token and lease in the ship's ZDO, replies, and
 * renews the lease on periodic pulses while the rider stays inside the climb corridor. When the
 * reply allows entry, the client attaches the player to a transform that moves along a built route
 * up to the basket, and later back down, then detaches and releases the reservation. The statics
 * active and pending track the nest the local player is riding or waiting on. OnDestroy puts back
 * the trigger size, the RPCs, the collision settings and the created objects.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CrowsNest
{
    public sealed class Nest : MonoBehaviour
    {
        /// <summary>
        /// Keys stored on the ship's ZDO: the occupant's ZDOID, the reservation token, and the
        /// lease value that LeaseRules renews and checks.
        /// </summary>
        const string UserKey = "tordeno.cn.user";
        const string TokenKey = "tordeno.cn.token";
        const string LeaseKey = "tordeno.cn.lease";
        /// <summary>
        /// RPC names registered in Initialize and unregistered in OnDestroy.
        /// </summary>
        const string Request = "CN_Request", Reply = "CN_Reply", Pulse = "CN_Pulse", Release = "CN_Release";
        const string ClimbKey = "tordeno.cn.climb"; // 0 none, 1 up, 2 down
        /// <summary>
        /// Stored on the climbing player's ZDO, not the ship's, so that other peers can compute
        /// elapsed climb time in ClimbState.
        /// </summary>
        const string ClimbTimeKey = "tordeno.cn.climbTime";
        /// <summary>
        /// Rider's standing spot in root space; it is also the route's last point and the reference
        /// point for CanPose.
        /// </summary>
        static readonly Vector3 Stand = new Vector3(0f, 0.06f, 0.67f);
        /// <summary>
        /// Token counter shared by all nests, seeded from the tick count.
        /// </summary>
        static int nextToken = Environment.TickCount;
        /// <summary>
        /// Enter refuses while either is set, so the local client has at most one nest it rides and
        /// one it waits on.
        /// </summary>
        static Nest active,pending;
        readonly List<UnityEngine.Object> resources=new List<UnityEngine.Object>();
        /// <summary>
        /// Holds only the pairs that IgnoreShipSolids switched off, so RestoreShipSolids re-enables
        /// exactly those.
        /// </summary>
        readonly List<Collider> ignored=new List<Collider>();

        Ship ship; ZNetView view; Chair mast; GameObject root; Transform attach;
        Vector3 deckPoint; BoxCollider onboard; Vector3 originalSize,originalCenter; bool ready,registered;
        int token; ZDOID localId; float requestedAt,lastPulse,attachedAt; Vector3 returnLocal; float lastPoseCheck;
        Vector3[] route; float routeLength,travelStarted,travelDuration; int travel; Quaternion deckRotation; Collider riderCollider;
        string detachReason;

        internal static bool Supported(Ship s) { var z=s.GetComponent<ZNetView>(); if(!z||!z.IsValid())return false; int prefab=z.GetZDO().GetPrefab(); return prefab==StringExtensionMethods.GetStableHashCode("VikingShip")||prefab==StringExtensionMethods.GetStableHashCode("VikingShip_Ashlands"); }
        /// <summary>
        /// Returns null for any chair other than the one chosen in Initialize, and before
        /// Initialize has finished.
        /// </summary>
        internal static Nest ForMast(Chair c) { var n=c.GetComponentInParent<Nest>(); return n&&n.ready&&n.mast==c?n:null; }
        internal static Nest LocalRider(Player p) { return p&&p==Player.m_localPlayer&&active&&p.GetAttachPoint()==active.attach?active:null; }
        /// <summary>
        /// Detaches a local rider and cancels an outstanding request, so the ship owner clears the
        /// reservation.
        /// </summary>
        internal static void LeaveLocal() { Player p=Player.m_localPlayer; var n=LocalRider(p); if(n)n.Detach(p,"logout/plugin shutdown"); if(pending){pending.ReleaseLocal(pending.token);pending=null;} }

        /// <summary>
        /// ready is set only on the last step, so a throw partway through leaves the nest rejected
        /// by Valid, ForMast and Hover.
        /// </summary>
        internal void Initialize(Ship target)
        {
            ship=target;view=target.GetComponent<ZNetView>();
            foreach(Chair c in target.GetComponentsInChildren<Chair>(true)) if(c.m_attachAnimation=="attach_mast"&&c.gameObject.activeInHierarchy){mast=c;break;}
            if(!mast) throw new InvalidOperationException("No native mast holdfast was found.");
            bool ashlands=view.GetZDO().GetPrefab()==StringExtensionMethods.GetStableHashCode("VikingShip_Ashlands");
            // The second prefab gets a much higher root: 15.75 instead of 9.35.
            Vector3 rootOffset=ashlands?new Vector3(0f,15.75f,.03f):new Vector3(0f,9.35f,.4f);
            // Kept in ship space so the deck point follows the moving ship.
            deckPoint=ship.transform.InverseTransformPoint(mast.m_attachPoint.position);
            root=new GameObject("CN_PatchedNest");root.transform.SetParent(ship.transform,false);root.transform.localPosition=rootOffset;
            Artwork.Create(root.transform,ship,resources);

            attach=new GameObject("LookoutAttach").transform;attach.SetParent(root.transform,false);attach.localPosition=Stand;attach.localRotation=Quaternion.identity;
            // Adding a collider under the rigidbody makes Unity recompute center of mass and
            // inertia. The saved values are written back afterwards, so the ship's handling stays
            // the same.
            Rigidbody body=ship.GetComponent<Rigidbody>();Vector3 com=body.centerOfMass,inertia=body.inertiaTensor;Quaternion rotation=body.inertiaTensorRotation;
            // Falls back to the ship's layer when no "piece" layer exists.
            int layer=LayerMask.NameToLayer("piece");root.layer=layer>=0?layer:ship.gameObject.layer;
            var collider=root.AddComponent<BoxCollider>();collider.center=new Vector3(0f,.55f,0f);collider.size=new Vector3(2.12f,1.12f,2.12f);
            root.AddComponent<NestInteraction>().Owner=this;
            body.centerOfMass=com;body.inertiaTensor=inertia;body.inertiaTensorRotation=rotation;

            Transform child=ship.transform.Find("OnboardTrigger");if(!child) throw new InvalidOperationException("No onboard trigger found.");
            onboard=child.GetComponent<BoxCollider>();if(!onboard||!onboard.isTrigger) throw new InvalidOperationException("Unexpected onboard trigger layout.");
            originalSize=onboard.size;originalCenter=onboard.center;
            // Raises the onboard trigger so it reaches 2.2 units above the root while keeping its
            // bottom fixed. Example: center.y 1 and size.y 4 give bottom -1. If topLocal is 10,
            // size.y becomes 11 and center.y becomes 4.5. Max never shrinks it.
            float bottom=originalCenter.y-originalSize.y*.5f;float topLocal=onboard.transform.InverseTransformPoint(root.transform.TransformPoint(new Vector3(0f,2.2f,0f))).y;
            Vector3 size=originalSize;size.y=Mathf.Max(originalSize.y,topLocal-bottom);Vector3 center=originalCenter;center.y=bottom+size.y*.5f;
            onboard.size=size;onboard.center=center;

            // Handlers exist on every peer. Request, Pulse and Release act only on the owner, and
            // Reply is accepted only from the owner.
            view.Register<ZDOID,int>(Request,OnRequest);view.Register<int,bool>(Reply,OnReply);view.Register<ZDOID,int>(Pulse,OnPulse);view.Register<ZDOID,int>(Release,OnRelease);
            registered=ready=true;Plugin.Log.LogInfo("Added patched crow's nest to "+(ashlands?"Drakkar":"Longship")+" "+view.GetZDO().m_uid);
        }

        /// <summary>
        /// Network time in ticks, or 0 without ZNet.
        /// </summary>
        static long Now { get { return ZNet.instance?ZNet.instance.GetTime().Ticks:0L; } }
        bool Valid { get { return ready&&view&&view.IsValid(); } }
        bool Occupied { get { return Valid&&view.GetZDO().GetZDOID(UserKey)!=ZDOID.None&&LeaseRules.Live(view.GetZDO().GetLong(LeaseKey,0L),Now); } }
        bool Match(ZDOID id,int requestToken) { return view.GetZDO().GetZDOID(UserKey)==id&&view.GetZDO().GetInt(TokenKey,0)==requestToken; }
        /// <summary>
        /// The claimed ZDOID must belong to a player object whose ZDO the sending peer owns;
        /// otherwise the result is null.
        /// </summary>
        Player Authenticate(long sender,ZDOID id) { if(!ZNetScene.instance)return null;var o=ZNetScene.instance.FindInstance(id);if(!o)return null;var z=o.GetComponent<ZNetView>();if(!z||!z.IsValid()||z.GetZDO().GetOwner()!=sender)return null;return o.GetComponent<Player>(); }
        bool NearDeck(Player p,float distance) { return p&&!p.IsDead()&&!p.IsTeleporting()&&Vector3.Distance(p.transform.position,ship.transform.TransformPoint(deckPoint))<=distance; }
        /// <summary>
        /// Requires a 3 m distance from the deck point, while the owner allows 4 m. This leaves
        /// slack for movement during the round trip.
        /// </summary>
        bool CanEnter(Player p) { return Valid&&p&&p==Player.m_localPlayer&&!p.IsAttached()&&!p.IsEncumbered()&&p.GetDoodadController()==null&&NearDeck(p,3f)&&p.GetStandingOnShip()==ship; }

        internal string Hover(bool top)
        {
            if(!ready)return"";Player p=Player.m_localPlayer;
            // top selects the prompt shown on the basket itself: climb down, climbing, or just the
            // name.
            if(top)return LocalRider(p)==this?(travel==0?Localization.instance.Localize("Crow's nest\n[<color=yellow><b>$KEY_Use</b></color>] Climb down"):"Crow's nest\nClimbing..."):"Crow's nest";
            if(pending==this)return "Crow's nest\nWaiting for ship...";
            if(Occupied)return "Crow's nest\n<color=#aaaaaa>Occupied</color>";
            return Localization.instance.Localize("Crow's nest\n[<color=yellow><b>$KEY_Use</b></color>] Climb to crow's nest");
        }

        internal void Enter(Player p)
        {
            if(!CanEnter(p)||active||pending)return;if(Occupied){Say(p,"Crow's nest is occupied.");return;}
            // Zero is skipped because it means "no reservation": TokenKey defaults to 0 and
            // OnRequest rejects it. Example: nextToken -1 increments to 0, so it steps again to 1.
            localId=p.GetComponent<ZNetView>().GetZDO().m_uid;token=nextToken=(nextToken+1);if(token==0)token=nextToken=(nextToken+1);
            // Return to the deck point on the ship, not a free-floating world position.
            returnLocal=ship.transform.InverseTransformPoint(p.transform.position)+Vector3.up*.1f;
            // Stored relative to the root so the first route segment can turn from the player's
            // deck facing.
            deckRotation=Quaternion.Inverse(root.transform.rotation)*p.transform.rotation;
            // pending is set before the RPC. Update gives up after 5 seconds without a reply.
            requestedAt=Time.time;pending=this;view.InvokeRPC(Request,localId,token);
        }

        void OnRequest(long sender,ZDOID id,int requestToken)
        {
            if(!Valid||!view.IsOwner())return;Player p=Authenticate(sender,id);
            // A null player fails NearDeck before IsAttached is reached. A repeat request with the
            // same id and token re-grants and renews the lease.
            bool allowed=requestToken!=0&&NearDeck(p,4f)&&!p.IsAttached()&&(!Occupied||Match(id,requestToken));
            if(allowed){var z=view.GetZDO();z.Set(UserKey,id);z.Set(TokenKey,requestToken);z.Set(LeaseKey,LeaseRules.Renew(Now));}
            view.InvokeRPC(sender,Reply,requestToken,allowed);
        }
        void OnReply(long sender,int requestToken,bool allowed)
        {
            if(!Valid||sender!=view.GetZDO().GetOwner())return;
            // A stale or unexpected grant is released at once so the ship does not stay reserved.
            if(pending!=this||requestToken!=token){if(allowed)ReleaseLocal(requestToken);return;}
            pending=null;Player p=Player.m_localPlayer;if(!allowed){Say(p,"Crow's nest is occupied or unavailable.");return;}
            // Checked again because the player may have moved or changed state while waiting.
            if(!CanEnter(p)){ReleaseLocal(requestToken);return;}
            var climb=p.GetComponent<ClimbAnimation>();if(!climb)climb=p.gameObject.AddComponent<ClimbAnimation>();climb.Owner=this;
            if(!climb.Prepare()){ReleaseLocal(requestToken);Say(p,"Climbing animation unavailable; see BepInEx log.");return;}
            // Set before the try so the catch can undo it. attachedAt starts the grace period used
            // in Update.
            active=this;attachedAt=lastPulse=Time.time;
            try
            {
                // BuildRoute must run first because PositionOnRoute in StartTravel reads route.
                BuildRoute();StartTravel(p,1);Native.BeginTransfer(p);
                p.AttachStart(attach,root,true,false,true,"attach_mast",attach.InverseTransformPoint(ship.transform.TransformPoint(returnLocal)),null);
                // If attaching did not take, the travel and the reservation are rolled back.
                if(p.GetAttachPoint()!=attach){StopTravel(p);active=null;ReleaseLocal(requestToken);return;}
                IgnoreShipSolids(p);
                EnsurePose(p);
                Say(p,"Crow's nest: look down at the basket and Use to climb down.");Plugin.Log.LogInfo("Lookout attached: "+localId);
            }
            catch
            {
                // Undoes every step that may have happened, then rethrows.
                if(p&&p.GetAttachPoint()==attach)p.AttachStop();StopTravel(p);RestoreShipSolids();active=null;ReleaseLocal(requestToken);throw;
            }
        }
        void OnPulse(long sender,ZDOID id,int requestToken)
        {
            if(!Valid||!view.IsOwner()||!Match(id,requestToken))return;
            // The lease is renewed only while the rider is alive and inside the corridor.
            // Otherwise it lapses, and the rider's Update detaches them once Occupied turns false.
            Player p=Authenticate(sender,id);if(p&&!p.IsDead()&&InClimbCorridor(p))view.GetZDO().Set(LeaseKey,LeaseRules.Renew(Now));
        }
        void OnRelease(long sender,ZDOID id,int requestToken)
        {
            if(!Valid||!view.IsOwner()||!Match(id,requestToken)||!Authenticate(sender,id))return;
            // Clears all three keys, freeing the nest.
            view.GetZDO().Set(UserKey,ZDOID.None);view.GetZDO().Set(LeaseKey,0L);view.GetZDO().Set(TokenKey,0);
        }
        /// <summary>
        /// Does nothing until Enter has set localId.
        /// </summary>
        void ReleaseLocal(int requestToken) { if(view&&view.IsValid()&&localId!=ZDOID.None)view.InvokeRPC(Release,localId,requestToken); }

        void Update()
        {
            // Every 0.5 s, each peer reattaches pose components to the current occupant, including
            // remote riders.
            if(Valid&&Time.time-lastPoseCheck>.5f){lastPoseCheck=Time.time;if(Occupied&&ZNetScene.instance){var o=ZNetScene.instance.FindInstance(view.GetZDO().GetZDOID(UserKey));if(o)EnsurePose(o.GetComponent<Player>());}}
            if(pending==this&&Time.time-requestedAt>5f){ReleaseLocal(token);pending=null;Say(Player.m_localPlayer,"No reply from ship owner. The peer controlling this ship needs Crow's Nest.");}
            if(active!=this)return;
            Player p=Player.m_localPlayer;if(!p){RestoreShipSolids();ReleaseLocal(token);active=null;return;}
            if(p.GetAttachPoint()!=attach){StopTravel(p);ReleasePose(p);RestoreShipSolids();ReleaseLocal(token);active=null;return;} // already landed or externally detached
            if(!Valid||p.IsDead()||p.IsTeleporting()){Detach(p,!Valid?"ship unavailable":p.IsDead()?"player dead":"teleport");return;}
            // A pulse every 2 s keeps the lease renewed.
            if(Time.time-lastPulse>=2f){lastPulse=Time.time;view.InvokeRPC(Pulse,localId,token);}
            // After a 4 s grace period for the owner's writes to arrive, the rider is detached if
            // the reservation lapsed or now names another id or token.
            if(Time.time-attachedAt>4f&&(!Occupied||!Match(localId,token))){var z=view.GetZDO();Plugin.Log.LogWarning("Reservation invalid: owner="+z.GetOwner()+" user="+z.GetZDOID(UserKey)+" token="+z.GetInt(TokenKey,0)+" remaining="+TimeSpan.FromTicks(z.GetLong(LeaseKey,0L)-Now).TotalSeconds.ToString("F3")+"s pulseAge="+(Time.time-lastPulse).ToString("F3")+"s");Detach(p,"reservation invalid");Say(p,"Lookout reservation ended; returned to deck.");}
        }

        /// <summary>
        /// Adds components only when missing, so repeated calls are harmless.
        /// </summary>
        void EnsurePose(Player p) { if(!p||!IsOccupant(p))return;var rim=p.GetComponent<RimPose>();if(!rim)rim=p.gameObject.AddComponent<RimPose>();rim.Owner=this;var climb=p.GetComponent<ClimbAnimation>();if(!climb)climb=p.gameObject.AddComponent<ClimbAnimation>();climb.Owner=this; }
        /// <summary>
        /// Posing is allowed only within 0.65 of Stand and while the player's ClimbKey is 0.
        /// </summary>
        internal bool CanPose(Player p) { if(!IsOccupant(p)||Vector3.Distance(p.transform.position,root.transform.TransformPoint(Stand))>.65f)return false;var z=p.GetComponent<ZNetView>();return z&&z.IsValid()&&z.GetZDO().GetInt(ClimbKey,0)==0; }
        /// <summary>
        /// The local player is judged by attach state, remote players by the ship ZDO's user id.
        /// </summary>
        bool IsOccupant(Player p)
        {
            if(!Valid||!p||p.IsDead()||!attach)return false;
            if(p==Player.m_localPlayer)return LocalRider(p)==this;
            var z=p.GetComponent<ZNetView>();return z&&z.IsValid()&&Occupied&&view.GetZDO().GetZDOID(UserKey)==z.GetZDO().m_uid;
        }
        /// <summary>
        /// Hand and elbow targets in root space, mirrored on x for the left side.
        /// </summary>
        internal Vector3 RimTarget(bool left) { return root.transform.TransformPoint(new Vector3(left?-.32f:.32f,1.085f,.9575f)); }
        internal Vector3 ElbowHint(bool left) { return root.transform.TransformPoint(new Vector3(left?-.55f:.55f,1.12f,.32f)); }
        internal Vector3 RimForward { get { return root.transform.forward; } }
        internal Vector3 RimUp { get { return root.transform.up; } }

        internal void PrepareDescent(Player p)
        {
            // A null reason means the detach did not go through Detach, so a stack trace is
            // logged.
            if(detachReason==null)Plugin.Log.LogWarning("External nest detach: "+new System.Diagnostics.StackTrace(2,false));
            else Plugin.Log.LogInfo("Nest detach reason: "+detachReason);
            if(attach&&ship)Native.SetExit(p,attach.InverseTransformPoint(ship.transform.TransformPoint(returnLocal)));
        }
        internal void FinishDescent(Player p)
        {
            // Ignored while the player is still attached here.
            if(p.GetAttachPoint()==attach)return;
            StopTravel(p);ReleasePose(p);RestoreShipSolids();attach.localPosition=Stand;attach.localRotation=Quaternion.identity;
            // Passes on the ship's point velocity so the landing player keeps the ship's motion.
            Rigidbody body=ship?ship.GetComponent<Rigidbody>():null;Native.ResetFall(p,body?body.GetPointVelocity(p.transform.position):Vector3.zero);
            ReleaseLocal(token);if(active==this)active=null;detachReason=null;Plugin.Log.LogInfo("Lookout returned to deck: "+localId);
        }

        bool InClimbCorridor(Player p)
        {
            Vector3 local=root.transform.InverseTransformPoint(p.transform.position);float deckY=root.transform.InverseTransformPoint(ship.transform.TransformPoint(deckPoint)).y;
            return ClimbRules.InCorridor(local.x,local.y,local.z,deckY);
        }
        internal bool ClimbState(Player p,out bool down,out float elapsed)
        {
            down=false;elapsed=0;if(!IsOccupant(p))return false;ZNetView z=p.GetComponent<ZNetView>();if(!z||!z.IsValid())return false;
            int state=z.GetZDO().GetInt(ClimbKey,0);if(state!=1&&state!=2)return false;down=state==2;
            // A missing time key defaults to Now, giving 0. Negative differences are clamped to 0.
            elapsed=Mathf.Max(0f,(float)TimeSpan.FromTicks(Now-z.GetZDO().GetLong(ClimbTimeKey,Now)).TotalSeconds);return true;
        }

        void BuildRoute()
        {
            Vector3 landing=root.transform.InverseTransformPoint(ship.transform.TransformPoint(returnLocal));
            // Seven points: from the landing spot to z 0.4, down to y -3, out to z 1.48, up to y
            // 1.25, in to Stand.z, then Stand.
            route=new[]{landing,new Vector3(0,landing.y,.4f),new Vector3(0,-3.0f,.4f),new Vector3(0,-2.75f,1.48f),new Vector3(0,1.25f,1.48f),new Vector3(0,1.25f,Stand.z),Stand};
            routeLength=0;for(int i=1;i<route.Length;i++)routeLength+=Vector3.Distance(route[i-1],route[i]);
            // Walking speed is 1.55 units per second with a 2 s minimum. Example: a length of 15.5
            // gives 10 s, and a length of 2 gives 2 s.
            travelDuration=Mathf.Max(2f,routeLength/1.55f);
        }
        void StartTravel(Player p,int direction)
        {
            // Direction 1 climbs up from fraction 0, and direction 2 climbs down from fraction 1.
            travel=direction;travelStarted=Time.time;ZNetView z=p.GetComponent<ZNetView>();z.GetZDO().Set(ClimbTimeKey,Now);z.GetZDO().Set(ClimbKey,direction);
            PositionOnRoute(direction==1?0f:1f);Plugin.Log.LogInfo("Lookout climbing "+(direction==1?"up":"down")+": "+travelDuration.ToString("F1")+" seconds.");
        }
        internal void Advance(Player p)
        {
            if(travel==0||route==null)return;
            float progress=ClimbRules.Progress(Time.time-travelStarted,travelDuration);
            PositionOnRoute(ClimbRules.RouteFraction(progress,travel==2));
            if(progress<1f)return;
            bool down=travel==2;StopTravel(p);
            // Finishing downward detaches the player; finishing upward snaps the attach point to
            // Stand.
            if(down)Detach(p,"completed climb down");
            else {attach.localPosition=Stand;attach.localRotation=Quaternion.identity;Plugin.Log.LogInfo("Lookout reached basket.");}
        }
        void PositionOnRoute(float fraction)
        {
            // Subtracts segment lengths until the remaining distance fits a segment. The last
            // segment absorbs rounding, and a zero-length segment uses f=1.
            float d=Mathf.Clamp01(fraction)*routeLength;
            for(int i=1;i<route.Length;i++)
            {
                float l=Vector3.Distance(route[i-1],route[i]);
                if(d<=l||i==route.Length-1)
                {
                    float f=l>.001f?Mathf.Clamp01(d/l):1f;attach.localPosition=Vector3.Lerp(route[i-1],route[i],f);
                    var outside=Quaternion.Euler(0,180f,0);
                    // The first segment turns from the deck facing to a 180° yaw, and the last two
                    // segments blend back to identity. With 7 points, i=5 maps f to 0..0.5 and i=6
                    // maps it to 0.5..1.
                    attach.localRotation=i==1?Quaternion.Slerp(deckRotation,outside,f):i>=route.Length-2?Quaternion.Slerp(outside,Quaternion.identity,((i-(route.Length-2))+f)*.5f):outside;
                    return;
                }
                d-=l;
            }
        }
        /// <summary>
        /// If the animation can't be prepared, the player is detached straight to the deck instead.
        /// </summary>
        internal void RequestDescent(Player p) { if(LocalRider(p)!=this||travel!=0)return;var climb=p.GetComponent<ClimbAnimation>();if(!climb||!climb.Prepare()){Say(p,"Climb animation unavailable; returning safely to deck.");Detach(p,"descent animation unavailable");return;}StartTravel(p,2); }
        void StopTravel(Player p)
        {
            // ClimbKey is cleared only by the peer that owns the player's ZDO.
            travel=0;if(p){var z=p.GetComponent<ZNetView>();if(z&&z.IsValid()&&z.IsOwner())z.GetZDO().Set(ClimbKey,0);var climb=p.GetComponent<ClimbAnimation>();if(climb)climb.Stop();}
        }
        static void ReleasePose(Player p) { var rim=p.GetComponent<RimPose>();if(rim)rim.Release();Native.ReleaseMastAnimation(p); }

        /// <summary>
        /// The reason is read by PrepareDescent. Cleanup then happens in FinishDescent or Update.
        /// </summary>
        void Detach(Player p,string reason) { detachReason=reason; p.AttachStop(); }
        void IgnoreShipSolids(Player p)
        {
            riderCollider=p.GetComponent<CapsuleCollider>();if(!riderCollider)return;
            // Pairs that were already ignored are not recorded, so restoring won't re-enable them.
            foreach(Collider c in ship.GetComponentsInChildren<Collider>()) if(c&&!c.isTrigger&&c!=riderCollider&&!Physics.GetIgnoreCollision(riderCollider,c)){Physics.IgnoreCollision(riderCollider,c,true);ignored.Add(c);}
        }
        void RestoreShipSolids() { if(riderCollider)foreach(Collider c in ignored)if(c)Physics.IgnoreCollision(riderCollider,c,false);ignored.Clear();riderCollider=null; }
        static void Say(Player p,string text) { if(p)p.Message(MessageHud.MessageType.Center,text); }

        void OnDestroy()
        {
            // Failures are logged as warnings. Collision restore and object destruction come after
            // the try, so they still run.
            try
            {
                Player p=Player.m_localPlayer;if(active==this&&p&&p.GetAttachPoint()==attach)Detach(p,"ship object destroyed/unloaded");
                if(pending==this){ReleaseLocal(token);pending=null;}if(active==this)active=null;
                if(onboard){onboard.size=originalSize;onboard.center=originalCenter;}
                if(registered&&view){view.Unregister(Request);view.Unregister(Reply);view.Unregister(Pulse);view.Unregister(Release);}
            }
            catch(Exception e){Plugin.Log.LogWarning("Crow's nest cleanup: "+e.Message);}
            RestoreShipSolids();if(root)Destroy(root);foreach(var r in resources)if(r)Destroy(r);
        }
    }
}
