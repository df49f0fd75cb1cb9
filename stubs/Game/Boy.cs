/*
 * Stand-in of the game's characters: the boy, who runs by the stick of the input core that is
 * current for his step, jumps, falls to the ground at height 0, plays custom animations and dies;
 * his input reader, his visual with its theme and skin textures, his audio, and the huddle.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Imitates the game's characters with simple motion. On each logic step, Boy.UpdateLogic reads the
/// stick and jump from the input core that is current at that moment. It moves the boy under a
/// fixed gravity of 9.81 with a floor at height 0, or keeps him in a custom animation until its
/// length has passed. Kill sends a death to DeathManager only for the main character, and each
/// Awake makes that boy ScriptGlobals.boy.
/// </summary>
public class Character : MonoBehaviour
{
    public bool isDead;
    public bool isCharacterActive = true;
    public virtual Vector3 pos3 => transform.position;
    public virtual Vector3 velocity3 => Vector3.zero;
    public virtual void SetCharacterActive(bool active) => isCharacterActive = active;
    public virtual void Teleport(Vector3 position, Vector3 velocity) => transform.position = position;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Kill(bool spawnState = true)
    {
        if (isDead) return;
        isDead = true;
        if (this == ScriptGlobals.mainCharacter) DeathManager.OnDeath();
    }
}

public class BoyState
{
    public static implicit operator bool(BoyState s) => s != null;
}

public class BoyRunState : BoyState
{
    public enum State { RUN, IDLE }
    public BoyRunState(Boy boy, State state, bool instant) { }
    public static BoyState FindLadderState(Boy boy, object ladder) => null;
    public object GetTransition() => null;
}

public class BoySwimState : BoyState { }

public class BoyCustomAnimState : BoyState
{
    public readonly AnimNode anim;
    public float time;
    public BoyCustomAnimState(AnimNode anim) { this.anim = anim; }
}

/// <summary>A custom animation the story or an enemy plays on a boy.</summary>
public class AnimNode : MonoBehaviour
{
    public float length = 1f;
}

public static class BoyUtils
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void StartCustomAnim(Boy boy, AnimNode anim, float ragdollFraction, Boy.AffectMode affectMode)
    {
        boy.state = new BoyCustomAnimState(anim);
    }
}

public class BoyProperties
{
    public float height = 1.6f;
    public float runSpeed = 3f;
    public float jumpSpeed = 5f;
}

public struct BoyPlane
{
    public float posz;
}

public class Boy : Character
{
    public enum AffectMode { ASAP, Affect }
    public enum SpecialBoyMode { None, Huddle }

    public vector2f pos;
    public vector2f velocity;
    public BoyPlane plane;
    public float facing = 1f;
    public BoyState state;
    public VisualBoy visualBoy;
    public BoyProperties properties = new BoyProperties();
    public object playfield = new object();
    public SpecialBoyMode specialBoyMode;
    public bool skipThisStep;
    /// <summary>Set while he wears a mind hat: he stands still and the hat steers.</summary>
    public bool mindControlled;

    public override Vector3 pos3 => new Vector3(pos.x, pos.y, plane.posz);
    public override Vector3 velocity3 => new Vector3(velocity.x, velocity.y, 0);

    public bool isMindControlledIdle { [MethodImpl(MethodImplOptions.NoInlining)] get => mindControlled; }

    void Awake()
    {
        ScriptGlobals.boy = this;
        if (state == null) state = new BoyRunState(this, BoyRunState.State.RUN, true);
        Sync();
    }

    void Sync() => transform.position = pos3;

    public override void Teleport(Vector3 position, Vector3 v)
    {
        pos = new vector2f(position.x, position.y);
        plane.posz = position.z;
        velocity = new vector2f(v.x, v.y);
        Sync();
    }

    public void PlaceCharacter(Vector3 position) => Teleport(position, Vector3.zero);
    public void SpawnExternalState(BoyState s, AffectMode mode) => state = s;
    public void PrewarmTransitions() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Kill(bool spawnState = true) => base.Kill(spawnState);

    /// <summary>One logic step, driven by the current input core's command.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateLogic()
    {
        if (skipThisStep) { skipThisStep = false; return; }
        if (isDead || !isCharacterActive) return;
        float dt = Time.fixedDeltaTime;
        if (state is BoyCustomAnimState anim)
        {
            anim.time += dt;
            if (anim.time >= (anim.anim ? anim.anim.length : 0f)) state = new BoyRunState(this, BoyRunState.State.RUN, false);
            return;
        }
        GameInput.Cmd cmd = GameInput.mCore.currentCmd;
        bool grounded = pos.y <= 0f;
        velocity.x = mindControlled ? 0f : cmd.mStick.x * properties.runSpeed;
        if (velocity.x != 0f) facing = Mathf.Sign(velocity.x);
        if (grounded && cmd.mRawJump && !mindControlled) velocity.y = properties.jumpSpeed;
        velocity.y -= 9.81f * dt;
        pos = pos + velocity * dt;
        if (pos.y <= 0f) { pos.y = 0f; velocity.y = 0f; }
        if (!(state is BoyRunState)) state = new BoyRunState(this, BoyRunState.State.RUN, false);
        if (visualBoy) visualBoy.state = VisualBoyState.Of(state);
        Sync();
    }
}

/// <summary>Reads the boy's buttons from the input core that is current when it is asked.</summary>
public class DefaultBoyInput : MonoBehaviour
{
    static GameInput.Cmd Cmd => GameInput.mCore.currentCmd;
    public bool jump { [MethodImpl(MethodImplOptions.NoInlining)] get => Cmd.mRawJump; }
    public bool rawJump { [MethodImpl(MethodImplOptions.NoInlining)] get => Cmd.mRawJump; }
    public bool action { [MethodImpl(MethodImplOptions.NoInlining)] get => Cmd.mRawAction; }
    public bool rawAction { [MethodImpl(MethodImplOptions.NoInlining)] get => Cmd.mRawAction; }
    public bool grab { [MethodImpl(MethodImplOptions.NoInlining)] get => Cmd.mRawAction; }
    public vector2f stick { [MethodImpl(MethodImplOptions.NoInlining)] get => Cmd.mStick; }
}

public class VisualBoyState
{
    public static implicit operator bool(VisualBoyState s) => s != null;
    static readonly VisualBoyState run = new VisualBoyRunState(), custom = new VisualBoyCustomAnimState();
    internal static VisualBoyState Of(BoyState s) => s is BoyCustomAnimState ? custom : run;
}
public class VisualBoyRunState : VisualBoyState { }
public class VisualBoyCustomAnimState : VisualBoyState { }

/// <summary>A body a level can put on the boy.</summary>
public class VisualBoyTheme : UnityEngine.Object { }

public class VisualBoy : MonoBehaviour
{
    public VisualBoyTheme theme;
    public VisualBoyState state = new VisualBoyRunState();
    public List<VisualBoyTheme> themes = new List<VisualBoyTheme>();
}

public static class VisualBoyThemeController
{
    public static VisualBoyTheme GetTheme(VisualBoy vb, string name) => vb.themes.Find(t => t && t.name == name);
}

/// <summary>Per-object texture overrides of a material.</summary>
public class MaterialInstance : MonoBehaviour
{
    public class TextureProperty { public string propertyName; public Texture value; }
    public List<TextureProperty> TextureProperties = new List<TextureProperty>();

    /// <summary>Replaces the entry, so a clone that shared it keeps its own texture.</summary>
    public void SetTextureProperty(TextureProperty tp, Texture texture)
    {
        int i = TextureProperties.IndexOf(tp);
        if (i >= 0) TextureProperties[i] = new TextureProperty { propertyName = tp.propertyName, value = texture };
    }
}

public class BoyAudio : SingletonBehaviour<BoyAudio>
{
    public bool isInitialized;
    void Awake()
    {
        if (instance == null) instance = this;
        isInitialized = true;
    }
}

/// <summary>The huddle: while it runs it is the main character and moves by the player's stick.</summary>
public class Huddle : Character
{
    Vector3 velocity;
    public override Vector3 velocity3 => velocity;
    public override void Teleport(Vector3 position, Vector3 v) { transform.position = position; velocity = v; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateLogic()
    {
        vector2f s = GameInput.mCore.currentCmd.mStick;
        velocity = new Vector3(s.x * 2f, 0, 0);
        transform.position += velocity * Time.fixedDeltaTime;
    }
}
