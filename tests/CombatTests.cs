/*
 * Runs combat checks against the plugin's game types: which enemy a coin's ricochet picks, whether
 * a punch moves a sawblade or parries a projectile, what the sawblade transpiler emits, and how a
 * hit moves a Virtue. Each test first calls Loaded.Ensure, saves the static CoinIdolIgnorePlugin
 * switch it flips and restores it in finally, so later tests start from the same values. Every
 * object a test builds goes into a made list and is destroyed at the end. Each test builds its
 * objects around its own x coordinate (7100, 7200, 7300, 7400), away from the other tests'
 * objects.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Cyraro.Ultrakill.CoinIdolIgnore;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class CombatTests
{
    /// <summary>
    /// Builds an enemy through Host.MakeEnemy, named from its type and its x and z so the names
    /// differ, and adds it to made so the caller's finally destroys it.
    /// </summary>
    private static GameObject Enemy(List<GameObject> made, EnemyType type, Vector3 at)
    {
        var go = Host.MakeEnemy(type + " at " + at.x + "," + at.z, type, at, 50f);
        made.Add(go);
        return go;
    }

    [Fact]
    public void CoinRicochetSkipsDetonatorBlessedAndIdolProtectedEnemies()
    {
        Loaded.Ensure();
        var made = new List<GameObject>();
        bool enabled = CoinIdolIgnorePlugin.Enabled;
        try
        {
            var coinGo = new GameObject("Coin 7100");
            made.Add(coinGo);
            coinGo.transform.position = new Vector3(7100, 0, 0);
            var coin = coinGo.AddComponent<Coin>();
            // The enemies stand 1, 2, 3 and 4 units from the coin along z (Detonator, blessed
            // Filth, idol-guarded Filth, plain Filth), so the one picked shows which nearer
            // enemies were passed over.
            var detonator = Enemy(made, EnemyType.Detonator, new Vector3(7100, 0, 1)).GetComponent<EnemyIdentifier>();
            Enemy(made, EnemyType.Filth, new Vector3(7100, 0, 2)).GetComponent<EnemyIdentifier>().blessed = true;
            var guarded = Enemy(made, EnemyType.Filth, new Vector3(7100, 0, 3)).GetComponent<EnemyIdentifier>();
            var idolGo = new GameObject("Idol 7100");
            made.Add(idolGo);
            // The idol is a live Idol component on its own object, and destroying that object
            // later is what lifts the protection.
            guarded.idol = idolGo.AddComponent<Idol>();
            var plain = Enemy(made, EnemyType.Filth, new Vector3(7100, 0, 4)).GetComponent<EnemyIdentifier>();
            PlayerLoop.Step(); // the coin's Start makes its predicates

            // The plain Filth is the farthest of the four, so getting it means all three nearer
            // enemies were skipped.
            Assert.Same(plain, coin.Ricochet());
            Object.Destroy(idolGo); // a dead Idol protects no more
            // With the idol gone the Filth at 3 is picked, while the blessed one at 2 is still
            // passed over.
            Assert.Same(guarded, coin.Ricochet());
            CoinIdolIgnorePlugin.Enabled = false;
            // With the plugin off nothing is skipped, and the nearest enemy, the Detonator at 1,
            // is picked.
            Assert.Same(detonator, coin.Ricochet());
        }
        finally
        {
            CoinIdolIgnorePlugin.Enabled = enabled;
            foreach (var go in made) Object.Destroy(go);
        }
    }

    /// <summary>
    /// Makes a sawblade Nail with a SphereCollider (radius 0.5 by default) and its own Rigidbody in
    /// rb. A new Rigidbody's velocity is zero, and the punch tests check for that zero to show the
    /// blade was not hit.
    /// </summary>
    private static Nail Sawblade(List<GameObject> made, Vector3 at)
    {
        var go = new GameObject("Sawblade " + at.x);
        made.Add(go);
        go.transform.position = at;
        go.AddComponent<SphereCollider>();
        var nail = go.AddComponent<Nail>();
        nail.sawblade = true;
        nail.rb = go.AddComponent<Rigidbody>();
        return nail;
    }

    [Fact]
    public void PunchDoesNotHitASawbladeBackWhileTheSwitchIsOn()
    {
        Loaded.Ensure();
        var made = new List<GameObject>();
        bool saw = CoinIdolIgnorePlugin.DisableMagnetSawbladePunch;
        try
        {
            var arm = new GameObject("Arm 7200");
            made.Add(arm);
            arm.transform.position = new Vector3(7200, 0, 0);
            var punch = arm.AddComponent<Punch>();
            // The blade sits 2 units along +z from the arm.
            var nail = Sawblade(made, new Vector3(7200, 0, 2));

            CoinIdolIgnorePlugin.DisableMagnetSawbladePunch = true;
            punch.PunchStart();
            Assert.Equal(Vector3.zero, nail.rb.velocity);

            CoinIdolIgnorePlugin.DisableMagnetSawbladePunch = false;
            punch.PunchStart();
            // With the switch off, the same punch sends the blade along +z at 100.
            Assert.Equal(new Vector3(0, 0, 100), nail.rb.velocity);
        }
        finally
        {
            CoinIdolIgnorePlugin.DisableMagnetSawbladePunch = saw;
            foreach (var go in made) Object.Destroy(go);
        }
    }

    /// <summary>
    /// Reports local index 23 through a LocalVariableInfo, one operand form an Ldloc_S can carry;
    /// the later Ldloc_S uses the plain int 23 instead.
    /// </summary>
    private class Local23 : LocalVariableInfo { public override int LocalIndex => 23; }
    /// <summary>
    /// Supplies a real FieldInfo named specialHit for the Ldfld operands; no instance is ever made.
    /// </summary>
    private class PunchFields { public bool specialHit = true; }

    [Fact]
    public void TranspilerGuardsSawbladeTestsAndGatesLocal23OnlyWhenSpecialHitFollows()
    {
        Loaded.Ensure();
        var special = AccessTools.Field(typeof(PunchFields), "specialHit");
        // TryGetComponent closed over Nail, so the Callvirt operand is a MethodInfo with the name
        // the expected output lists.
        var tryGetNail = typeof(Component).GetMethod("TryGetComponent").MakeGenericMethod(typeof(Nail));
        // The two loads of local 23 sit at indexes 4 and 8. The first has a specialHit load three
        // instructions later, at 7; the second has only the one at 22, fourteen later.
        var code = new List<CodeInstruction>
        {
            new CodeInstruction(OpCodes.Ldfld, AccessTools.Field(typeof(Nail), "sawblade")),
            new CodeInstruction(OpCodes.Brfalse_S, null),
            new CodeInstruction(OpCodes.Callvirt, tryGetNail),
            new CodeInstruction(OpCodes.Brfalse_S, null),
            new CodeInstruction(OpCodes.Ldloc_S, new Local23()),  // specialHit within the window
            new CodeInstruction(OpCodes.Brfalse, null),
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Ldfld, special),
            new CodeInstruction(OpCodes.Ldloc_S, 23),             // specialHit only at +14
            new CodeInstruction(OpCodes.Brfalse_S, null),
        };
        // Twelve Nops move the last specialHit load to index 22.
        code.AddRange(Enumerable.Range(0, 12).Select(_ => new CodeInstruction(OpCodes.Nop)));
        code.Add(new CodeInstruction(OpCodes.Ldfld, special));

        // Each output instruction maps to its operand's method name, or to null when the operand
        // is not a MethodInfo (branch labels, fields, Local23).
        var calls = MagnetSawbladeTranspiler.Transpile(code).Select(c => (c.operand as MethodInfo)?.Name).ToList();

        // The sawblade field read at the head becomes a HeadOn call, a Guard call follows
        // TryGetComponent, and a FinalGate call follows the first load of local 23. The four null
        // entries are the input's three branches and that load itself.
        Assert.Equal(new[] { "HeadOn", null, "TryGetComponent", "Guard", null, null, "FinalGate", null }, calls.Take(8));
        Assert.Equal(1, calls.Count(n => n == "FinalGate")); // the second load of local 23 stays as it was
    }

    /// <summary>
    /// Makes a still Projectile (speed 0) carrying the marks the parry test varies: weapon type,
    /// friendly flag and an optional ShotgunShell component.
    /// </summary>
    private static Projectile Proj(List<GameObject> made, string weaponType, bool friendly, bool shell, Vector3 at)
    {
        var go = new GameObject("Projectile " + weaponType + " " + at.z);
        made.Add(go);
        go.transform.position = at;
        var p = go.AddComponent<Projectile>();
        p.speed = 0f;
        p.weaponType = weaponType;
        p.friendly = friendly;
        if (shell) go.AddComponent<ShotgunShell>();
        return p;
    }

    [Fact]
    public void PunchRefusesToParryThePlayersOwnShotgunShells()
    {
        Loaded.Ensure();
        var made = new List<GameObject>();
        bool shellSwitch = CoinIdolIgnorePlugin.DisableShotgunShellPunch, saw = CoinIdolIgnorePlugin.DisableMagnetSawbladePunch;
        var gc = MonoSingleton<GunControl>.Instance;
        var held = gc.currentWeapon;
        try
        {
            var arm = new GameObject("Arm 7300");
            made.Add(arm);
            // The arm stands 10 units behind the projectiles, which sit 1 to 5 units along z.
            arm.transform.position = new Vector3(7300, 0, -10);
            var punch = arm.AddComponent<Punch>();
            // byTag is marked only by the weapon type shotgun0, byShell is a friendly shell,
            // bySource is a shell whose sourceWeapon is the held weapon, and enemys is a shell
            // with none of those marks.
            var byTag = Proj(made, "shotgun0", false, false, new Vector3(7300, 0, 1));
            var hitPart = new GameObject("Hitbox");
            // A child transform lets the parry be tried through a hit part, with the extra true
            // argument, rather than through the projectile's own transform.
            hitPart.transform.SetParent(byTag.transform);
            var byShell = Proj(made, "", true, true, new Vector3(7300, 0, 2));
            var bySource = Proj(made, "", false, true, new Vector3(7300, 0, 3));
            bySource.sourceWeapon = held;
            var enemys = Proj(made, "", false, true, new Vector3(7300, 0, 4));
            var nail = Sawblade(made, new Vector3(7300, 0, 5));
            var own = new[] { byTag, byShell, bySource };

            CoinIdolIgnorePlugin.DisableShotgunShellPunch = true;
            CoinIdolIgnorePlugin.DisableMagnetSawbladePunch = true;
            // With both switches on, each of the player's own projectiles is refused, whether it
            // is reached through the child, the friendly shell or the source weapon.
            Assert.False(punch.TryParryProjectile(hitPart.transform, true));
            Assert.False(punch.TryParryProjectile(byShell.transform));
            Assert.False(punch.TryParryProjectile(bySource.transform));
            // Even a direct ParryProjectile call leaves byTag unparried.
            punch.ParryProjectile(byTag);
            Assert.All(own, p => Assert.False(p.parried));
            // A shell with none of the marks is still parried.
            Assert.True(punch.TryParryProjectile(enemys.transform));
            Assert.True(enemys.parried);
            Assert.False(punch.TryParryProjectile(nail.transform));

            CoinIdolIgnorePlugin.DisableShotgunShellPunch = false;
            // The sawblade stays refused and unmoved because the magnet sawblade switch is still
            // on.
            Assert.False(punch.TryParryProjectile(nail.transform));
            Assert.Equal(Vector3.zero, nail.rb.velocity);
            // With the shell switch off, the player's own shots can be parried again.
            punch.ParryProjectile(byTag);
            Assert.True(byTag.parried);
            Assert.True(punch.TryParryProjectile(byShell.transform));
            Assert.True(byShell.parried);
        }
        finally
        {
            CoinIdolIgnorePlugin.DisableShotgunShellPunch = shellSwitch;
            CoinIdolIgnorePlugin.DisableMagnetSawbladePunch = saw;
            foreach (var go in made) Object.Destroy(go);
        }
    }

    [Fact]
    public void VirtueKeepsItsHeightWhenHitButOtherDronesDoNot()
    {
        Loaded.Ensure();
        var made = new List<GameObject>();
        bool keep = CoinIdolIgnorePlugin.KeepVirtueHeight;
        try
        {
            // Both drones take the same hit of (1, 5, 0).
            var virtue = Enemy(made, EnemyType.Virtue, new Vector3(7400, 6, 0)).AddComponent<Drone>();
            var drone = Enemy(made, EnemyType.Drone, new Vector3(7400, 6, 5)).AddComponent<Drone>();
            var up = new Vector3(1, 5, 0);

            CoinIdolIgnorePlugin.KeepVirtueHeight = true;
            virtue.GetHurt(up, 1f);
            drone.GetHurt(up, 1f);
            // With the switch on, the Virtue keeps the x part but loses the upward 5, while the
            // plain Drone takes the full vector.
            Assert.Equal(new Vector3(1, 0, 0), virtue.GetComponent<Rigidbody>().velocity);
            Assert.Equal(up, drone.GetComponent<Rigidbody>().velocity);

            CoinIdolIgnorePlugin.KeepVirtueHeight = false;
            virtue.GetHurt(up, 1f);
            // The hit adds to the velocity left by the first one: (1, 0, 0) plus (1, 5, 0) gives
            // (2, 5, 0).
            Assert.Equal(new Vector3(2, 5, 0), virtue.GetComponent<Rigidbody>().velocity);
        }
        finally
        {
            CoinIdolIgnorePlugin.KeepVirtueHeight = keep;
            foreach (var go in made) Object.Destroy(go);
        }
    }
}
