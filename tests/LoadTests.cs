/*
 * Loads the plug-in the way the host does, then checks for one plug-in instance and one plug-in
 * object, and that Harmony has patched every listed game method.
 */
using System.Linq;
using Cyraro.Ultrakill.CoinIdolIgnore;
using HarmonyLib;
using Xunit;

public class LoadTests
{
    [Fact]
    public void HostLoaderInstallsThePluginAndItsPatches()
    {
        Loaded.Ensure();
        Assert.NotNull(CoinIdolIgnorePlugin.Instance);
        Assert.Single(Loaded.Plugins);
        // Each patched method becomes "Type.Method" text so it can be compared directly with the
        // expected names.
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        foreach (var m in new[] { "Coin.<Start>b__49_1", "Coin.<Start>b__49_2", "Punch.ActiveFrame", "Punch.TryParryProjectile",
                     "Drone.GetHurt", "StyleCalculator.AddPoints", "EnemyIdentifier.DeliverDamage", "NewMovement.Update",
                     "ActivateNextWave.SpawnEnemy", "LeaderboardController.get_CanSubmitScores", "Magnet.FixedUpdate" })
            Assert.Contains(m, patched);
    }
}
