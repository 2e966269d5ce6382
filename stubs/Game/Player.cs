/*
 * Stand-in for the game's (Assembly-CSharp's) player-side types and singletons: MonoSingleton,
 * NewMovement with its ground check and input, the camera controller, style HUD and calculator,
 * weapon charges, stats manager, scene helper, game state and the leaderboard controller. Plain
 * behaviour: a jump pressed on the ground jumps, a dash spends 100 boost and stores it, boost
 * refills, style points fill the HUD's meter and ranks, the hammer's heat cools, a restart puts
 * the player back at the checkpoint, a submit is recorded. Patched methods keep their parameter
 * names and are not inlined.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

public class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
{
    private static T _instance;
    public static T Instance => _instance != null ? _instance : (_instance = FindObjectOfType<T>());
    protected virtual void Awake() => _instance = (T)this;
}

public class NewMovement : MonoSingleton<NewMovement>
{
    public int hp = 100;
    public bool walking, falling, jumping, sliding, standing = true, boost, slowMode, dead, endlessMode;
    public float boostCharge = 300f, antiHp, walkSpeed = 750f, jumpPower = 90f;
    public Vector3 dodgeDirection;
    public Rigidbody rb;
    public CameraController cc;
    public GroundCheck gc;
    public CustomGroundProperties groundProperties;
    private float dashStorage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (boostCharge < 300f) boostCharge = Mathf.Min(300f, boostCharge + 100f * Time.deltaTime);
        HandleInputs();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleInputs()
    {
        var input = MonoSingleton<InputManager>.Instance?.InputSource;
        if (input == null) return;
        if (input.Jump.WasPerformedThisFrame && gc != null && gc.onGround) Jump();
        if (input.Dodge.WasPerformedThisFrame) TryDash();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump()
    {
        jumping = true;
        if (rb != null) rb.velocity = new Vector3(rb.velocity.x, jumpPower, rb.velocity.z);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TryDash()
    {
        if (boostCharge < 100f || slowMode) return;
        boostCharge -= 100f;
        dashStorage += 1f;
        dodgeDirection = transform.forward;
    }
}

public class GroundCheck : MonoBehaviour { public bool onGround = true; }

public class CustomGroundProperties : MonoBehaviour { public bool canJump = true, canDash = true; }

public class InputManager : MonoSingleton<InputManager> { public PlayerInput InputSource = new PlayerInput(); }

public class PlayerInput
{
    public InputActionState Jump = new InputActionState(KeyCode.Space), Dodge = new InputActionState(KeyCode.LeftShift);
}

public class InputActionState
{
    private readonly KeyCode _key;
    public InputActionState(KeyCode key) { _key = key; }
    public bool WasPerformedThisFrame => Input.GetKeyDown(_key);
}

public class CameraController : MonoSingleton<CameraController> { public Camera cam; }

public class CameraFrustumTargeter : MonoBehaviour { }

public class StyleRank { public float maxMeter; }

public class StyleHUD : MonoSingleton<StyleHUD>
{
    public List<StyleRank> ranks = new List<StyleRank>();
    private float currentMeter;
    private int _rankIndex;
    private bool comboActive;

    /// <summary>Fills the meter; past the rank's maxMeter it moves up a rank with the rest.</summary>
    public void AddPoints(int points)
    {
        currentMeter += points;
        comboActive = true;
        while (_rankIndex < ranks.Count - 1 && currentMeter >= ranks[_rankIndex].maxMeter)
        {
            currentMeter -= ranks[_rankIndex].maxMeter;
            _rankIndex++;
        }
    }
}

public class StyleCalculator : MonoSingleton<StyleCalculator>
{
    public StyleHUD shud;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddPoints(int points, string pointName, EnemyIdentifier eid, GameObject sourceWeapon = null, int count = -1, string prefix = "", string postfix = "")
    {
        if (shud == null) shud = MonoSingleton<StyleHUD>.Instance;
        shud?.AddPoints(points);
    }
}

public class WeaponCharges : MonoSingleton<WeaponCharges>
{
    public float punchStamina = 2f;
    public float[] shoaltcooldowns = new float[3];

    /// <summary>Punch stamina refills and the hammer's overheat cools with time.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        punchStamina = Mathf.Min(2f, punchStamina + 0.5f * Time.deltaTime);
        for (int i = 0; i < shoaltcooldowns.Length; i++) shoaltcooldowns[i] = Mathf.Max(0f, shoaltcooldowns[i] - Time.deltaTime);
    }
}

public class StatsManager : MonoSingleton<StatsManager>
{
    public bool infoSent;
    public Transform currentCheckPoint;

    /// <summary>Returns the player, alive and at full health, to the current checkpoint.</summary>
    public void Restart()
    {
        var nm = MonoSingleton<NewMovement>.Instance;
        if (nm == null) return;
        if (currentCheckPoint != null) nm.transform.position = currentCheckPoint.position;
        nm.hp = 100;
        nm.dead = false;
    }
}

public static class SceneHelper
{
    public static void RestartScene() => SceneManager.LoadScene(SceneManager.GetActiveScene().name);
}

public class GameStateManager : MonoSingleton<GameStateManager> { public bool PlayerInputLocked; }

public class LeaderboardController : MonoSingleton<LeaderboardController>
{
    /// <summary>Each submission that reached the leaderboard, as text.</summary>
    public readonly List<string> submissions = new List<string>();

    public bool CanSubmitScores { [MethodImpl(MethodImplOptions.NoInlining)] get => true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SubmitLevelScore(string levelName, int difficulty, float seconds, int kills, int style, int restartCount) =>
        submissions.Add($"level {levelName} {difficulty} {seconds} {kills} {style} {restartCount}");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SubmitCyberGrindScore(int difficulty, float wave, int kills, int style, float seconds) =>
        submissions.Add($"cybergrind {difficulty} {wave} {kills} {style} {seconds}");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SubmitFishSize(int fishSize) => submissions.Add($"fish {fishSize}");
}
