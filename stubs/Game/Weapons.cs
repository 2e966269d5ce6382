/*
 * Stand-in for the game's (Assembly-CSharp's) weapons: GunControl and its slots, the guns,
 * the jackhammer and the punch. Plain behaviour: the held weapon fires when Mouse0 is pressed
 * (the punch on F); a gun's fire method sends a player projectile from the camera; the hammer's
 * red-tier hit overheats WeaponCharges; the punch's active frame punches a sawblade in reach
 * back and parries projectiles. Punch.ActiveFrame is written as `TryGetComponent<Nail>(out var
 * nail) && nail.sawblade`, which (built with optimisation on) gives the brfalse after each test
 * that the plug-in's transpiler looks for.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class GunControl : MonoSingleton<GunControl>
{
    public GameObject currentWeapon;
    public List<GameObject> allWeapons = new List<GameObject>();

    /// <summary>Makes the weapon the held one: it is active, the other slots are not.</summary>
    public void ForceWeapon(GameObject weapon, bool setActive = true)
    {
        foreach (var w in allWeapons) if (w != null) w.SetActive(w == weapon);
        currentWeapon = weapon;
    }
}

public class WeaponIdentifier : MonoBehaviour { }

internal static class WeaponFire
{
    /// <summary>Sends a player projectile forward from the main camera (or the weapon).</summary>
    internal static void Fire(Component weapon, string weaponType, float damage)
    {
        var from = Camera.main != null ? Camera.main.transform : weapon.transform;
        var go = new GameObject(weaponType + " projectile");
        go.transform.position = from.position + from.forward;
        go.transform.rotation = from.rotation;
        var p = go.AddComponent<Projectile>();
        p.weaponType = weaponType;
        p.damage = damage;
        p.playerBullet = true;
        p.sourceWeapon = weapon.gameObject;
    }

    internal static bool Pressed() => Input.GetKeyDown(KeyCode.Mouse0);
}

public class Revolver : MonoBehaviour
{
    public int gunVariation;
    public bool altVersion;
    public int primaryCharge;
    public GameObject coin;

    private void Update() { if (WeaponFire.Pressed()) Shoot(1); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot(int shotType = 1) => WeaponFire.Fire(this, "revolver" + gunVariation, 1f + primaryCharge);
}

public class Shotgun : MonoBehaviour
{
    public int variation;
    public bool altVersion;
    public float chargeForce;

    private void Update() { if (WeaponFire.Pressed()) Shoot(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot() => WeaponFire.Fire(this, "shotgun" + variation, 2f + chargeForce);
}

public class Nailgun : MonoBehaviour
{
    public int variation;
    public bool altVersion;

    private void Update() { if (WeaponFire.Pressed()) Shoot(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot() => WeaponFire.Fire(this, "nailgun" + variation, 0.5f);
}

public class RocketLauncher : MonoBehaviour
{
    public int variation;

    private void Update() { if (WeaponFire.Pressed()) Shoot(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot() => WeaponFire.Fire(this, "rocket" + variation, 2.5f);
}

public class Railcannon : MonoBehaviour
{
    public int variation;

    private void Update() { if (WeaponFire.Pressed()) Shoot(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot() => WeaponFire.Fire(this, "railcannon" + variation, 8f);
}

public class ShotgunHammer : MonoBehaviour
{
    public int variation;
    /// <summary>Wind-up; 1 or more is the red tier.</summary>
    public float swingCharge;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { if (WeaponFire.Pressed()) Impact(); }

    /// <summary>The swing lands on every living enemy within 3 units in front.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Impact()
    {
        var seen = new HashSet<EnemyIdentifier>();
        foreach (var c in Physics.OverlapSphere(transform.position + transform.forward * 2f, 3f))
        {
            var eid = c.GetComponentInParent<EnemyIdentifier>();
            if (eid != null && !eid.dead && seen.Add(eid)) DeliverDamage(eid);
        }
        swingCharge = 0f;
    }

    /// <summary>Hurts the enemy; a red-tier hit overheats this variation's slot for 7 s.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeliverDamage(EnemyIdentifier target)
    {
        target.DeliverDamage(target.gameObject, transform.forward, target.transform.position, 1f + 2f * swingCharge, false, 0f, gameObject);
        var wc = MonoSingleton<WeaponCharges>.Instance;
        if (swingCharge >= 1f && wc != null) wc.shoaltcooldowns[variation] = 7f;
    }
}

public class Punch : MonoBehaviour
{
    private void Update() { if (Input.GetKeyDown(KeyCode.F)) PunchStart(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PunchStart() => ActiveFrame(true);

    /// <summary>What is in reach this frame: a sawblade is punched back along the punch, anything else is tried as a parry.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ActiveFrame(bool firstFrame = false)
    {
        foreach (var other in Physics.OverlapSphere(transform.position + transform.forward * 2f, 2f))
        {
            if (other.TryGetComponent<Nail>(out var nail) && nail.sawblade)
            {
                if (nail.rb != null) nail.rb.velocity = transform.forward * 100f;
            }
            else TryParryProjectile(other.transform, firstFrame);
        }
    }

    /// <summary>Parries the projectile the target belongs to, or punches a nail back; false when there is neither.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryParryProjectile(Transform target, bool canProjectileBoost = false)
    {
        var proj = target.GetComponentInParent<Projectile>();
        if (proj != null) { ParryProjectile(proj); return true; }
        var nail = target.GetComponent<Nail>();
        if (nail == null || nail.rb == null) return false;
        nail.rb.velocity = transform.forward * 100f;
        return true;
    }

    /// <summary>Sends the projectile back along the punch, now the player's.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ParryProjectile(Projectile proj)
    {
        proj.parried = true;
        proj.friendly = true;
        proj.transform.rotation = transform.rotation;
    }
}
