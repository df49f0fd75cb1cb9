/*
 * Stand-in of the game's own classes: the shared globals (the current boy, the main character and
 * the huddle), the input core that the logic step reads, the logic step itself, the singleton base
 * classes, and the small services the mod asks about (title, events, user, language, sound).
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct vector2f
{
    public float x, y;
    public vector2f(float x, float y) { this.x = x; this.y = y; }
    public static vector2f zero => new vector2f(0, 0);
    public static vector2f operator +(vector2f a, vector2f b) => new vector2f(a.x + b.x, a.y + b.y);
    public static vector2f operator -(vector2f a, vector2f b) => new vector2f(a.x - b.x, a.y - b.y);
    public static vector2f operator *(vector2f a, float d) => new vector2f(a.x * d, a.y * d);
    public override string ToString() => "(" + x.ToString("F2", CultureInfo.InvariantCulture) + ", " + y.ToString("F2", CultureInfo.InvariantCulture) + ")";
}

public static class ScriptGlobals
{
    /// <summary>The boy whose step runs now: the player's boy, except inside another boy's context.</summary>
    public static Boy boy;
    /// <summary>What the player steers: the boy, or the huddle while it runs.</summary>
    public static Character mainCharacter;
    public static Huddle huddle;
    public static bool huddleActive;
}

public class SingletonBehaviour<T> : MonoBehaviour where T : class
{
    public static T instance;
}

public class PersistentBehaviour<T> : MonoBehaviour where T : class
{
    public static T instance;
}

public static class GameInput
{
    /// <summary>The input core that the current step reads.</summary>
    public static Core mCore = new Core();

    public class Cmd
    {
        public uint mStep;
        public vector2f mStick;
        public bool mRawJump, mRawAction;
    }

    /// <summary>The player's core reads the keyboard: arrows, Space to jump, X for action.</summary>
    public class Core
    {
        public Cmd currentCmd = new Cmd();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateInput() => UpdateCommand(currentCmd);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void UpdateCommand(Cmd cmd)
        {
            cmd.mStep = LogicManager.stepCount;
            cmd.mStick = new vector2f((Input.GetKey(KeyCode.RightArrow) ? 1 : 0) - (Input.GetKey(KeyCode.LeftArrow) ? 1 : 0),
                                      (Input.GetKey(KeyCode.UpArrow) ? 1 : 0) - (Input.GetKey(KeyCode.DownArrow) ? 1 : 0));
            cmd.mRawJump = Input.GetKey(KeyCode.Space);
            cmd.mRawAction = Input.GetKey(KeyCode.X);
        }

        public virtual void SetRumble(float left, float right) { }
    }
}

/// <summary>
/// The game's logic step, once per fixed step while playing: the player's input is read, each
/// active boy (and the huddle while it runs) steps, and the player's boy passing the next savepoint
/// takes it.
/// </summary>
public class LogicManager : MonoBehaviour
{
    public static uint stepCount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void FixedUpdate()
    {
        if (!GameManager.IsPlaying()) return;
        stepCount++;
        GameInput.mCore.UpdateInput();
        if (ScriptGlobals.huddleActive && ScriptGlobals.huddle) ScriptGlobals.huddle.UpdateLogic();
        foreach (Boy b in UnityEngine.Object.FindObjectsOfType<Boy>())
            if (b.isCharacterActive) b.UpdateLogic();
        Level.Current?.AfterStep();
    }
}

public static class DeathManager
{
    public static event Action died;
    internal static void OnDeath() => died?.Invoke();
}

public static class GameEventManager
{
    public static bool IsTitleMenu() => GameManager.Title;
    public static bool IsPauseMenu() => GameManager.IsPaused && MenuManager.isActive;
}

public static class TitleManager
{
    public static bool IsShowing() => GameManager.Title;
    public static bool IsPressStartShowing() => GameManager.Title;
}

public static class MessageManager
{
    /// <summary>The stand-in shows no system messages.</summary>
    public static bool AnyActive() => false;
}

public static class Localization
{
    public enum Languages { English, Russian }
    /// <summary>The game's language follows the system's.</summary>
    public static Languages Current = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru" ? Languages.Russian : Languages.English;
}

/// <summary>The platform user: the stand-in is always signed in, with its progression.</summary>
public static class User
{
    public static bool IsInitialized { get; internal set; }
    public static bool IsSignedIn() => IsInitialized;
    public static Progression GameProgression { get; } = new Progression();

    public class Progression { public GameInfo gameInfo = new GameInfo(); }
    public class GameInfo { public SavepointManager.SavepointIndex UnlockedIndex = new SavepointManager.SavepointIndex(0, 0); }
}

/// <summary>The sound engine's stand-in: this machine plays no game audio.</summary>
public static class SoundEngine
{
    public static bool IsInitialized => false;
    public static class Events { public static readonly AudioEvent menuItemChange = new AudioEvent(); }
    public class AudioEvent { public void PostFast(object target) { } }
}

/// <summary>Audio key objects register with the sound engine while they live.</summary>
public class AudioKeyObject : MonoBehaviour
{
    public static class AkGameObjs { public static readonly object global = new object(); }

    void Awake() => RegisterKeyObject();
    void OnDestroy() => UnRegisterKeyObject();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RegisterKeyObject() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnRegisterKeyObject() { }
}
