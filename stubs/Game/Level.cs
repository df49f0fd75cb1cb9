/*
 * Stand-in of the game's level: one plain level of three subscenes with three savepoints each, the
 * boy cloned from the prefab at the savepoint, and one of each object that the mod looks for: a
 * pushable crate, chickens that follow the boy, a mind hat that steers a dude, a cover, the dog
 * Hulv that runs at the boy it reads and bites him within reach, a submarine, a spotlight, the
 * huddle and the end credits.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Level
{
    public static Level Current { get; private set; }
    public readonly List<GameObject> subscenes = new List<GameObject>();
    readonly List<Savepoint> savepoints = new List<Savepoint>();
    GameObject root;
    public const float HuddleAt = 150f;

    static GameObject Child(string name, Transform parent, float x, float y = 0f)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.position = new Vector3(x, y, 0);
        return go;
    }

    /// <summary>The boy as the game ships him: registered under the path, never woken itself.</summary>
    internal static GameObject BoyPrefab(string path)
    {
        var root = new GameObject("BoyPreprocessed");
        root.SetActive(false);
        var rig = Child("Boy Rig", root.transform, 0);
        var go = Child("Boy", rig.transform, 0);
        var boy = go.AddComponent<Boy>();
        go.AddComponent<DefaultBoyInput>();
        go.AddComponent<Rigidbody>().isKinematic = true;
        // The Collider here takes a radius, unlike Unity, where the base Collider class has no
        // radius and only subclasses such as SphereCollider or CapsuleCollider have one.
        go.AddComponent<Collider>().radius = 0.4f;
        go.AddComponent<AudioKeyObject>();
        var visual = Child("VisualBoy", go.transform, 0);
        var vb = visual.AddComponent<VisualBoy>();
        foreach (var n in new[] { "Default", "Diver" }) vb.themes.Add(new VisualBoyTheme { name = n });
        vb.theme = vb.themes[0];
        boy.visualBoy = vb;
        var skin = new Texture2D(8, 8) { name = "boy_skin" };
        var px = skin.GetPixels32();
        for (int i = 0; i < px.Length; i++) px[i] = i < px.Length / 2 ? new Color32(200, 30, 30, 255) : new Color32(90, 90, 90, 255);
        skin.SetPixels32(px);
        var smr = visual.AddComponent<SkinnedMeshRenderer>();
        smr.sharedMaterial = new Material(Shader.Find("Standard")) { name = "CHARACTER_Boy", mainTexture = skin };
        smr.rootBone = Child("Hips", visual.transform, 0, 1f).transform;
        visual.AddComponent<MaterialInstance>().TextureProperties.Add(new MaterialInstance.TextureProperty { propertyName = "_MainTex", value = skin });
        visual.AddComponent<BoyAudio>();
        // Resources here lets an object be registered under a path, so that Resources.Load in
        // Build returns this root; Unity's Resources has no such call and only loads assets stored
        // in Resources folders.
        Resources.Add(path, root);
        root.SetActive(true);
        return root;
    }

    internal static void Build(SavepointManager.SavepointIndex at)
    {
        var l = new Level { root = new GameObject("Level") };
        for (int s = 0; s < SavepointManager.SubsceneCount; s++)
        {
            var sub = Child("Subscene " + s, l.root.transform, 0);
            l.subscenes.Add(sub);
            for (int i = 0; i < SavepointManager.GetSubsceneSavepointCount(s); i++)
            {
                var sp = Child("Savepoint " + s + "-" + i, sub.transform, SavepointManager.GetSavepointPosition(s, i).x).AddComponent<Savepoint>();
                sp.index = new SavepointManager.SavepointIndex(s, i);
                l.savepoints.Add(sp);
            }
        }
        Transform s0 = l.subscenes[0].transform, s1 = l.subscenes[1].transform, s2 = l.subscenes[2].transform;

        var crate = Child("Crate", s0, 6f);
        crate.AddComponent<Rigidbody>().mass = 20f;
        crate.AddComponent<Collider>();

        var chickens = Child("Chickens", s0, 8f).AddComponent<ChickenManager>();
        chickens.chickens.Add(Child("Chicken", s0, 9f).AddComponent<Chicken>());

        var hat = Child("MindHat", s0, 14f, 3f);
        var trigger = hat.AddComponent<Collider>();
        trigger.isTrigger = true;
        trigger.radius = 1.5f;
        hat.AddComponent<MindHat>().dude = Child("Dude", s0, 16f).transform;

        var cover = Child("Cover", s0, 24f).AddComponent<Collider>();
        cover.isTrigger = true;
        cover.radius = 1f;
        cover.gameObject.AddComponent<ForcePushCover>();

        var dog = Child("Hulv", s0, 30f);
        var anim = dog.AddComponent<Animation>();
        // The clip's length is set directly here, while in Unity AnimationClip.length is read-only
        // and follows from the clip's content.
        foreach (var n in new[] { "idle", "run", "bite" }) anim.AddClip(new AnimationClip { length = 1f }, n);
        dog.AddComponent<Hulv>().biteAnim = Child("BiteAnim", dog.transform, 30f).AddComponent<AnimNode>();

        Child("Submarine", s1, 70f).AddComponent<SubmarineBoyInteraction>();
        Child("Spotlight", s1, 95f, 2f).AddComponent<SpotLightDetector>();
        Child("EndCredits", s2, 170f).AddComponent<EndCredits>();

        var huddle = Child("Huddle", l.root.transform, HuddleAt);
        ScriptGlobals.huddle = huddle.AddComponent<Huddle>();
        huddle.SetActive(false);
        ScriptGlobals.huddleActive = false;

        var prefab = (GameObject)Resources.Load(GameManager.instance.boyPreprocessedPath);
        var boyRoot = Object.Instantiate(prefab);
        boyRoot.transform.SetParent(l.root.transform, true);
        var boy = boyRoot.GetComponentInChildren<Boy>();
        boy.PlaceCharacter(SavepointManager.GetSavepointPosition(at.subscene, at.savepoint));
        ScriptGlobals.boy = boy;
        ScriptGlobals.mainCharacter = boy;
        // The level name is assigned here, unlike Unity, where Application.loadedLevelName can
        // only be read.
        Application.loadedLevelName = "Level";
        Current = l;
    }

    internal static void Unload()
    {
        if (Current != null) Object.Destroy(Current.root);
        Current = null;
        ScriptGlobals.huddleActive = false;
    }

    /// <summary>After each logic step: savepoints passed, the huddle reached, the camera.</summary>
    internal void AfterStep()
    {
        if (ScriptGlobals.mainCharacter is Boy b && b && b.isCharacterActive && !b.isDead)
        {
            var current = Savegame.GetCurrentSavepoint();
            Savepoint passed = savepoints.Where(sp => sp && sp.index > current && sp.transform.position.x <= b.pos.x)
                                         .OrderBy(sp => sp.index.subscene * 1000 + sp.index.savepoint).LastOrDefault();
            if (passed) Savegame.OnSavepointTrigger(passed);
            if (b.pos.x >= HuddleAt && ScriptGlobals.huddle)
            {
                b.SetCharacterActive(false);
                ScriptGlobals.huddle.gameObject.SetActive(true);
                ScriptGlobals.huddle.Teleport(b.pos3, Vector3.zero);
                ScriptGlobals.mainCharacter = ScriptGlobals.huddle;
                ScriptGlobals.huddleActive = true;
            }
        }
        var cam = Camera.main;
        if (cam && ScriptGlobals.mainCharacter) cam.transform.position = ScriptGlobals.mainCharacter.pos3 + new Vector3(0, 1, -10);
    }
}

/// <summary>The dog: runs at the boy it reads when he is in sight and bites him within reach.</summary>
public class Hulv : MonoBehaviour
{
    public AnimNode biteAnim;
    public float sight = 9f, reach = 1f, speed = 4f;
    Animation anim;
    bool chasing;

    void Awake() => anim = GetComponent<Animation>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        string want = chasing ? "run" : "idle";
        if (anim && !anim.IsPlaying(want) && !anim.IsPlaying("bite")) anim.Play(want);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void FixedUpdate()
    {
        Boy boy = ScriptGlobals.boy;
        chasing = false;
        if (!boy || boy.isDead || !boy.isCharacterActive || !GameManager.IsPlaying()) return;
        Vector3 to = new Vector3(boy.pos3.x, boy.pos3.y, transform.position.z);
        float d = Vector3.Distance(transform.position, to);
        if (d > sight) return;
        chasing = true;
        if (d <= reach) { HandleBoyBiting(); return; }
        transform.position = Vector3.MoveTowards(transform.position, to, speed * Time.fixedDeltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate()
    {
        if (anim && anim.IsPlaying("bite") && anim["bite"].time >= anim["bite"].length) anim.Play("idle");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleBoyBiting() => Bite(ScriptGlobals.boy);

    void Bite(Boy boy)
    {
        if (anim) anim.Play("bite");
        BoyUtils.StartCustomAnim(boy, biteAnim, 1f, Boy.AffectMode.Affect);
        boy.Kill();
    }
}

/// <summary>A spotlight that shoots the boys on its list when they come within its range.</summary>
public class SpotLightDetector : MonoBehaviour
{
    public List<Boy> targetBoys = new List<Boy>();
    public bool usePlayerBoy = true;
    public float range = 3f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void FixedUpdate()
    {
        if (usePlayerBoy && ScriptGlobals.boy && !targetBoys.Contains(ScriptGlobals.boy)) targetBoys.Add(ScriptGlobals.boy);
        foreach (Boy b in targetBoys.ToArray())
            if (b && !b.isDead && b.isCharacterActive && Vector3.Distance(b.pos3, transform.position) < range) Shoot(b);
    }

    void Shoot(Boy b) => b.Kill();
}

/// <summary>Hands each chicken that follows the boy the boy it keeps.</summary>
public class ChickenManager : MonoBehaviour
{
    public Boy boy;
    public List<Chicken> chickens = new List<Chicken>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void FixedUpdate()
    {
        if (!boy) boy = ScriptGlobals.boy;
        foreach (var c in chickens)
            if (c && c.useBoyAsTarget && boy) c.Target = boy.gameObject;
    }
}

public class Chicken : MonoBehaviour
{
    public bool useBoyAsTarget = true;
    public GameObject Target;
    public float speed = 2.5f, keep = 1.5f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void FixedUpdate()
    {
        if (!Target) return;
        Vector3 to = Target.transform.position;
        to.z = transform.position.z;
        if (Vector3.Distance(transform.position, to) > keep)
            transform.position = Vector3.MoveTowards(transform.position, to, speed * Time.fixedDeltaTime);
    }
}

/// <summary>A hat that a boy puts on by walking under it; his stick then steers the dude.</summary>
public class MindHat : MonoBehaviour
{
    public Boy boyUsingHat_internal;
    public Transform dude;
    public float speed = 2f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void FixedUpdate()
    {
        Boy b = boyUsingHat_internal;
        if (!b) return;
        transform.position = b.pos3 + Vector3.up * 1.2f;
        vector2f s = b.GetComponent<DefaultBoyInput>().stick;
        if (dude) dude.position += new Vector3(s.x, s.y, 0) * speed * Time.fixedDeltaTime;
    }

    public void ForceAttach() => Attach(ScriptGlobals.boy);

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnTriggerEnter(Collider coll) => HangOnTriggerEnter(coll);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HangOnTriggerEnter(Collider coll)
    {
        if (!boyUsingHat_internal && BoyOf(coll) is Boy b && b == ScriptGlobals.boy) Attach(b);
    }

    /// <summary>A dead wearer leaving lets go of the hat.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnTriggerExit(Collider coll)
    {
        if (boyUsingHat_internal && BoyOf(coll) == boyUsingHat_internal && boyUsingHat_internal.isDead)
        {
            boyUsingHat_internal.mindControlled = false;
            boyUsingHat_internal = null;
        }
    }

    static Boy BoyOf(Collider c) => c && c.attachedRigidbody ? c.attachedRigidbody.GetComponent<Boy>() : null;

    void Attach(Boy b)
    {
        if (!b) return;
        boyUsingHat_internal = b;
        b.mindControlled = true;
    }
}

/// <summary>Covers keep the boy inside safe from the shockwave.</summary>
public class ForcePushCover : MonoBehaviour
{
    public int boysInside;
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnTriggerEnter(Collider other) { if (other.attachedRigidbody && other.attachedRigidbody.GetComponent<Boy>()) boysInside++; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnTriggerExit(Collider other) { if (other.attachedRigidbody && other.attachedRigidbody.GetComponent<Boy>()) boysInside--; }
}

public class CoverTrigger : ForcePushCover
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnTriggerEnter(Collider other) { if (other.attachedRigidbody && other.attachedRigidbody.GetComponent<Boy>()) boysInside++; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnTriggerExit(Collider other) { if (other.attachedRigidbody && other.attachedRigidbody.GetComponent<Boy>()) boysInside--; }
}

/// <summary>A submarine: a boy inside is hidden, its stick drives it and a jump lets him out.</summary>
public class SubmarineBoyInteraction : MonoBehaviour
{
    public Boy boyInside;
    public float speed = 3f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TeleportBoyInside(Boy boy)
    {
        boyInside = boy;
        boy.Teleport(transform.position, Vector3.zero);
        boy.SetCharacterActive(false);
    }

    public void LetOut()
    {
        if (!boyInside) return;
        boyInside.Teleport(transform.position, Vector3.zero);
        boyInside.SetCharacterActive(true);
        boyInside = null;
    }

    void FixedUpdate()
    {
        if (!boyInside || boyInside != ScriptGlobals.boy || !GameManager.IsPlaying()) return;
        GameInput.Cmd cmd = GameInput.mCore.currentCmd;
        if (cmd.mRawJump) { LetOut(); return; }
        transform.position += new Vector3(cmd.mStick.x, cmd.mStick.y, 0) * speed * Time.fixedDeltaTime;
        boyInside.Teleport(transform.position, Vector3.zero);
    }
}

public class EndCredits : MonoBehaviour
{
    public void ShowCredits() { }
    public void SetRestartState() { }
}
