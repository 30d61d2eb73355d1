// Stand-in for Valheim's characters (Character, Humanoid, Player), their animation sync, hits and messages.
// Ground contact stands in for the physics engine: feet on top of a solid box collider that the body does not ignore.
using System;
using System.Linq;
using UnityEngine;

public class Character : MonoBehaviour
{
    public float m_health = 100f;
    protected ZNetView m_nview;
    protected ZSyncAnimation m_zanim;
    protected Animator m_animator;
    float m_maxAirAltitude, m_lastGroundTouch, m_fallTimer;
    Collider m_lastGroundCollider;
    Rigidbody m_lastGroundBody;
    Collider m_groundContact;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>();
        m_maxAirAltitude = transform.position.y;
    }
    public bool IsDead() => m_health <= 0f;
    public Ship GetStandingOnShip() => m_lastGroundTouch < .2f && m_lastGroundBody ? m_lastGroundBody.GetComponent<Ship>() : null;

    /// <summary>
    /// Applies m_damage at once whatever the hit type; in Valheim, damage is sent by RPC to the
    /// character's owner and processed there.
    /// </summary>
    public void Damage(HitData hit)
    {
        if (IsDead()) return;
        m_health -= hit.GetTotalDamage();
        if (IsDead()) OnDeath();
    }
    protected virtual void OnDeath() { }

    protected void FindGroundContact()
    {
        var body = GetComponent<CapsuleCollider>();
        m_groundContact = UnityEngine.Object.FindObjectsOfType<BoxCollider>().FirstOrDefault(c =>
            !c.isTrigger && c.gameObject != gameObject && !Physics.GetIgnoreCollision(body, c) && OnTop(c, transform.position));
    }
    static bool OnTop(BoxCollider box, Vector3 point)
    {
        Vector3 local = box.transform.InverseTransformPoint(point) - box.center;
        return Mathf.Abs(local.x) <= box.size.x / 2f && Mathf.Abs(local.z) <= box.size.z / 2f && Mathf.Abs(local.y - box.size.y / 2f) < .25f;
    }
    void ResetGroundContact() => m_groundContact = null;
    protected void UpdateGroundContact()
    {
        float y = transform.position.y;
        if (!m_groundContact)
        {
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, y);
            m_lastGroundTouch += Time.deltaTime;
            m_fallTimer += Time.deltaTime;
            return;
        }
        float fall = m_maxAirAltitude - y;
        if (fall > 4f) Damage(new HitData { m_hitType = HitData.HitType.Fall, m_damage = Mathf.Clamp01((fall - 4f) / 16f) * 100f });
        m_maxAirAltitude = y;
        m_lastGroundTouch = m_fallTimer = 0f;
        m_lastGroundCollider = m_groundContact;
        m_lastGroundBody = m_groundContact.GetComponentInParent<Rigidbody>();
    }
    protected void AddRootMotion()
    {
        if (m_animator && m_animator.applyRootMotion) transform.position += m_animator.deltaPosition;
    }
}

public class Humanoid : Character { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Vector3 m_moveDir;
    public float m_weight, m_maxCarryWeight = 300f;
    public bool m_teleporting;
    bool m_autoRun, m_attached;
    Transform m_attachPoint;
    Vector3 m_detachOffset;
    string m_attachAnimation = "";

    void Update()
    {
        if (!m_nview.IsOwner()) return;
        FindGroundContact();
        UpdateGroundContact();
        UpdateAttach();
        AddRootMotion();
    }
    public bool IsAttached() => m_attached;
    public Transform GetAttachPoint() => m_attachPoint;
    public bool IsEncumbered() => m_weight > m_maxCarryWeight;
    public bool IsTeleporting() => m_teleporting;
    public object GetDoodadController() => null;
    public void ResetCloth() { }
    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine($"[{type}] {msg}");
    protected override void OnDeath() => Console.WriteLine(name + " died.");

    // Moving, jumping or crouching stands up from whatever the player is attached to.
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_moveDir = movedir;
        if (autoRun) m_autoRun = !m_autoRun;
        if (m_attached && (movedir != Vector3.zero || jump || crouch || m_autoRun)) AttachStop();
    }
    /// <summary>
    /// This stub ignores colliderRoot, hideWeapons, isBed, onShip and cameraPos; in Valheim,
    /// colliderRoot's colliders stop colliding with the attached player.
    /// </summary>
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
        string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        if (m_attached) return;
        m_attached = true;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        m_attachAnimation = attachAnimation;
        m_zanim.SetBool(attachAnimation, true);
    }
    // The detach offset is in attach-point space.
    public void AttachStop()
    {
        if (!m_attached) return;
        if (m_attachPoint) transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        m_attached = false;
        m_attachPoint = null;
        m_zanim.SetBool(m_attachAnimation, false);
    }
    void UpdateAttach()
    {
        if (!m_attached) return;
        if (!m_attachPoint) { AttachStop(); return; }
        transform.position = m_attachPoint.position;
        transform.rotation = m_attachPoint.rotation;
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    Animator m_animator;
    void Awake() => m_animator = GetComponentInChildren<Animator>();
    public void SetBool(string name, bool value) => m_animator.SetBool(name, value);
}

public class HitData
{
    public enum HitType { Undefined, EnemyHit, Fall }
    public HitType m_hitType;
    public float m_damage;
    public float GetTotalDamage() => m_damage;
}

public class MessageHud
{
    public enum MessageType { Center = 2 }
}

public class ItemDrop
{
    public class ItemData { }
}
