/*
 * Stand-in for the game's (Assembly-CSharp's) enemy-side types: EnemyIdentifier, Drone, Idol,
 * Zapper, the coin, projectiles, nails and magnets, the wave spawner and the spawnable-objects
 * database. Plain behaviour, only what the plug-in's jobs need to be seen working: damage lowers
 * health and kills at 0 (and awards style), a coin ricochets to the nearest enemy its target
 * predicates accept, a player projectile flies and hurts the first enemy it reaches.
 * Patched methods keep the parameter names the plug-in's Harmony patches bind to, and are not
 * inlined so that a patch is seen by every caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using ULTRAKILL.Enemy;

public enum EnemyType
{
    Cerberus, Drone, HideousMass, MaliciousFace, Mindflayer, Streetcleaner, Swordsmachine, V2, Filth,
    Schism, Soldier, Stray, Stalker, Sisyphus, Ferryman, Turret, Gutterman, Guttertank, Idol, Virtue,
    Mannequin, Minotaur, Gabriel, Leviathan, Minos, Providence, Power, Deathcatcher, Detonator
}

public class EnemyIdentifier : MonoBehaviour, ITarget
{
    public EnemyType enemyType;
    public float health = 10f;
    public bool dead;
    public bool blessed;
    public Idol idol;
    public Zapper zapperer;

    public EnemyIdentifier EID => this;
    public Vector3 Position => transform.position;

    /// <summary>Lowers health by the hit's multiplier, awards style for it, and kills the enemy at 0.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeliverDamage(GameObject target, Vector3 force, Vector3 hitPoint, float multiplier, bool tryForExplode,
        float critMultiplier = 0f, GameObject sourceWeapon = null, bool ignoreTotalDamageTakenMultiplier = false, bool fromExplosion = false)
    {
        if (dead) return;
        health -= multiplier;
        var style = MonoSingleton<StyleCalculator>.Instance;
        style?.AddPoints(Mathf.RoundToInt(multiplier * 10f), "", this);
        if (health > 0f) return;
        dead = true;
        style?.AddPoints(100, "ultrakill.kill", this);
    }
}

public class Drone : MonoBehaviour
{
    /// <summary>Pushes the drone by the force and hurts its EnemyIdentifier.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetHurt(Vector3 force, float multiplier, GameObject sourceWeapon = null, bool fromExplosion = false)
    {
        var rb = GetComponent<Rigidbody>();
        if (rb != null) rb.velocity += force;
        GetComponent<EnemyIdentifier>()?.DeliverDamage(gameObject, force, transform.position, multiplier, false, 0f, sourceWeapon, false, fromExplosion);
    }
}

public class Idol : MonoBehaviour { }

public class Zapper : MonoBehaviour
{
    public float damage = 1f;
    public float charge;
    public void ChargeBoost(float amount) => charge += amount;
}

public class Projectile : MonoBehaviour
{
    public float damage = 1f;
    public float speed = 100f;
    public string weaponType = "";
    public bool playerBullet, friendly, parried;
    public GameObject sourceWeapon;
    private float _age;

    /// <summary>Flies forward; a player's projectile hurts the first living enemy it reaches, then is gone.</summary>
    private void Update()
    {
        transform.position += transform.forward * (speed * Time.deltaTime);
        if ((_age += Time.deltaTime) > 5f) { Destroy(gameObject); return; }
        if (!playerBullet && !friendly) return;
        foreach (var c in Physics.OverlapSphere(transform.position, 0.5f))
        {
            var eid = c.GetComponentInParent<EnemyIdentifier>();
            if (eid == null || eid.dead) continue;
            eid.DeliverDamage(c.gameObject, transform.forward, transform.position, damage, false, 0f, sourceWeapon);
            Destroy(gameObject);
            return;
        }
    }
}

public class ShotgunShell : MonoBehaviour { }

public class Nail : MonoBehaviour
{
    public bool sawblade, chainsaw, hit, stopped, heated;
    public float damage = 1f;
    public float hitAmount = 3f;
    public int multiHitAmount = 1;
    public Rigidbody rb;
    private GameObject sawHitEffect, sawBounceEffect;

    /// <summary>The flight is not simulated; the plug-in patches this call.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate() { }

    private void DamageEnemy(Transform other, EnemyIdentifier eid) =>
        eid.DeliverDamage(other.gameObject, Vector3.zero, transform.position, damage, false);

    public void SawBreak() => Destroy(gameObject);
}

public class Magnet : MonoBehaviour
{
    /// <summary>Sawblades caught in orbit; the orbit itself is not simulated.</summary>
    public List<Rigidbody> sawblades = new List<Rigidbody>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate() => sawblades.RemoveAll(r => r == null);
}

public class Coin : MonoBehaviour
{
    // The plug-in patches the compiler-generated target predicates <Start>b__49_1 and <Start>b__49_2.
    // The compiler names a lambda <Method>b__{member index}_{lambda index}, so Start is declared as
    // this type's 50th member (index 49; every field counts) and the two predicates are its second
    // and third lambdas, both using `this` so they compile to instance methods of Coin.
    public Rigidbody rb;
    public bool shot;
    public float power = 2f, range = 50f;
    public int ricochets;
    public GameObject sourceWeapon;
    public float m5, m6, m7, m8, m9, m10, m11, m12, m13, m14, m15, m16, m17, m18, m19, m20, m21, m22, m23, m24,
        m25, m26, m27, m28, m29, m30, m31, m32, m33, m34, m35, m36, m37, m38, m39, m40, m41, m42, m43, m44;
    private Func<TargetDataRef, float> byDistance;
    private Func<TargetDataRef, bool> isLiveOther;
    private Func<TargetDataRef, bool> inRange;

    private void Start()
    {
        byDistance = t => (t.target.Position - transform.position).sqrMagnitude;
        isLiveOther = t => t.target.EID != null && !t.target.EID.dead && t.target.EID.gameObject != gameObject;
        inRange = t => (t.target.Position - transform.position).sqrMagnitude <= range * range;
    }

    /// <summary>Hit by a shot: the coin picks the nearest enemy both predicates accept and hurts it.</summary>
    public EnemyIdentifier Ricochet()
    {
        var best = FindObjectsOfType<EnemyIdentifier>().Select(e => new TargetDataRef(e))
            .Where(isLiveOther).Where(inRange).OrderBy(byDistance).Select(t => t.target.EID).FirstOrDefault();
        shot = true;
        ricochets++;
        best?.DeliverDamage(best.gameObject, Vector3.zero, best.transform.position, power, false, 0f, sourceWeapon);
        return best;
    }
}

public class ActivateNextWave : MonoBehaviour
{
    public GameObject enemy;

    private void SpawnEnemy()
    {
        if (enemy != null) Instantiate(enemy, transform.position, Quaternion.identity);
    }
}

public class SpawnableObjectsDatabase : ScriptableObject
{
    public SpawnableObject[] enemies = new SpawnableObject[0];
}

public class SpawnableObject : ScriptableObject
{
    public GameObject gameObject;
    public EnemyType enemyType;
}

namespace ULTRAKILL.Enemy
{
    public interface ITarget
    {
        EnemyIdentifier EID { get; }
        Vector3 Position { get; }
    }

    public readonly struct TargetDataRef
    {
        public readonly ITarget target;
        public TargetDataRef(ITarget target) { this.target = target; }
    }
}
