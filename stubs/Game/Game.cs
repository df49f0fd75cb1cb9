/*
 * Stand-in of the game's flow and save: the game starts with its level playing at the savepoint
 * behind its title screen, which any key or a load takes away; a load takes a few frames, raises
 * loadStarted and loadFinished and builds the plain level at the savepoint; a death respawns at the
 * savepoint after a short wait. The savegame holds the checkpoint, the persistent level data and
 * the user's progress, and is written to a file when a savepoint is taken.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>The game's first scene: the persistent managers, the boy prefab and the title.</summary>
public static class GameStart
{
    public static void Load()
    {
        StorageBase.instance = new StorageBase();
        Savegame.instance = new Savegame();
        PersistentDataManager.instance = new PersistentDataManager();
        StorageBase.instance.Load();
        User.IsInitialized = true;

        var canvas = new GameObject("Game UI", typeof(RectTransform));
        canvas.AddComponent<Canvas>();
        var title = new GameObject("Title", typeof(RectTransform));
        title.transform.SetParent(canvas.transform, false);
        title.AddComponent<Text>().text = "PRESS ANY KEY";

        var managers = new GameObject("Managers");
        managers.AddComponent<EventSystem>();
        managers.AddComponent<SavepointData>();
        managers.AddComponent<LogicManager>();
        managers.AddComponent<SubsceneCullingManager>();
        var gm = managers.AddComponent<GameManager>();
        gm.title = title;
        var cam = new GameObject("Main Camera");
        cam.transform.position = new Vector3(0, 1, -10);
        cam.AddComponent<Camera>();
        Level.BoyPrefab(gm.boyPreprocessedPath);
        Level.Build(Savegame.GetCurrentSavepoint());
        gm.state = GameManager.State.Playing;
        MenuManager.Build();
    }
}

public class GameManager : PersistentBehaviour<GameManager>
{
    public enum Load { Reload, SameChapter, NewChapter, Continue }
    public enum State { Loading, Playing }

    public static event Action<Load, SavepointManager.SavepointIndex> loadStarted;
    public static event Action<Load, Savepoint.CharacterType> loadFinished;

    public string boyPreprocessedPath = "Characters/BoyPreprocessed";
    /// <summary>Set while a load runs.</summary>
    public object loadRoutine;
    public State state;
    public bool isPaused;
    internal GameObject title;
    int loadFrames;
    Load loading;
    SavepointManager.SavepointIndex loadingAt;
    float respawnAt = -1f;

    const int LoadFrames = 3;
    const float RespawnAfter = 2f;

    /// <summary>The title screen is up, over the level that plays behind it.</summary>
    internal static bool Title => instance && instance.title && instance.title.activeSelf;
    public static bool IsPaused => instance && instance.isPaused;
    public static bool IsPlaying() => instance && instance.state == State.Playing;
    public static bool IsLoading() => instance && instance.loadRoutine != null;
    public static bool GameIsStarted() => instance && !Title;
    public static bool IsWaintingOnUser() => Title;

    void Awake()
    {
        instance = this;
        Steamworks.SteamAPI.Init();
        DeathManager.died += () => respawnAt = Time.time + RespawnAfter;
    }

    public static void Resume()
    {
        instance.isPaused = false;
        instance.UpdateTimeScale();
    }

    public static void LoadSavepoint(int subscene, int savepoint) =>
        instance.StartSceneLoad(Load.NewChapter, new SavepointManager.SavepointIndex(subscene, savepoint));

    public static void Respawn() => instance.StartSceneLoad(Load.Reload, Savegame.GetCurrentSavepoint());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTimeScale() => Time.timeScale = isPaused ? 0f : 1f;

    /// <summary>Starts a load of the level at the savepoint; it finishes a few frames later.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartSceneLoad(Load load, SavepointManager.SavepointIndex index)
    {
        if (loadRoutine != null) return;
        loadRoutine = new object();
        loadFrames = LoadFrames;
        loading = load;
        loadingAt = index;
        state = State.Loading;
        respawnAt = -1f;
        if (title) title.SetActive(false);
        Savegame.SetSavepoint(index.subscene, index.savepoint);
        loadStarted?.Invoke(load, index);
        Level.Unload();
    }

    void Update()
    {
        Steamworks.SteamAPI.RunCallbacks();
        if (Title)
        {
            if (Input.anyKeyDown) StartSceneLoad(Load.Continue, Savegame.GetCurrentSavepoint());
            return;
        }
        if (loadRoutine != null && --loadFrames <= 0)
        {
            Level.Build(loadingAt);
            state = State.Playing;
            loadRoutine = null;
            loadFinished?.Invoke(loading, SavepointManager.GetSavepointCharacterType(loadingAt.subscene, loadingAt.savepoint));
        }
        if (respawnAt > 0f && Time.time >= respawnAt)
        {
            respawnAt = -1f;
            Respawn();
        }
    }
}

public class Savepoint : MonoBehaviour
{
    public enum CharacterType { Boy, Huddle }
    public SavepointManager.SavepointIndex index;
}

public static class SavepointManager
{
    public struct SavepointIndex
    {
        public int subscene, savepoint;
        public SavepointIndex(int subscene, int savepoint) { this.subscene = subscene; this.savepoint = savepoint; }
        public static SavepointIndex Unknown => new SavepointIndex(-1, -1);
        int Order => subscene * 1000 + savepoint;
        public static bool operator ==(SavepointIndex a, SavepointIndex b) => a.Order == b.Order;
        public static bool operator !=(SavepointIndex a, SavepointIndex b) => a.Order != b.Order;
        public static bool operator <=(SavepointIndex a, SavepointIndex b) => a.Order <= b.Order;
        public static bool operator >=(SavepointIndex a, SavepointIndex b) => a.Order >= b.Order;
        public static bool operator <(SavepointIndex a, SavepointIndex b) => a.Order < b.Order;
        public static bool operator >(SavepointIndex a, SavepointIndex b) => a.Order > b.Order;
        public override bool Equals(object o) => o is SavepointIndex i && i == this;
        public override int GetHashCode() => Order;
        public override string ToString() => "(" + subscene + ", " + savepoint + ")";
    }

    public const float Spacing = 20f;
    public static int SubsceneCount => 3;
    public static int GetSubsceneSavepointCount(int subscene) => 3;
    public static string GetSavepointFullAreaName(int s, int i) => "area " + s + "-" + i;
    public static Savepoint.CharacterType GetSavepointCharacterType(int s, int i) => Savepoint.CharacterType.Boy;
    public static Vector3 GetSavepointPosition(int s, int i) => new Vector3((s * 3 + i) * Spacing, 0, 0);
}

/// <summary>The chapters: where each one starts.</summary>
public class SavepointData : SingletonBehaviour<SavepointData>
{
    public class Scene
    {
        public string texturePath;
        public SavepointManager.SavepointIndex start;
        public SavepointManager.SavepointIndex GetSavepointIndex() => start;
    }

    public List<Scene> scenes = new List<Scene>();

    void Awake()
    {
        instance = this;
        for (int s = 0; s < SavepointManager.SubsceneCount; s++)
            scenes.Add(new Scene { texturePath = "chapters/" + s, start = new SavepointManager.SavepointIndex(s, 0) });
    }
}

public class Savegame
{
    public static Savegame instance;

    public class SavegameDataMapItem
    {
        public int spawnSubscene, spawnSavepoint, progressionSubscene, progressionSavepoint;
    }

    public SavegameDataMapItem savegameDataMapItem = new SavegameDataMapItem();

    public static SavepointManager.SavepointIndex GetCurrentSavepoint() =>
        new SavepointManager.SavepointIndex(instance.savegameDataMapItem.spawnSubscene, instance.savegameDataMapItem.spawnSavepoint);

    public static void SetSavepoint(int subscene, int savepoint)
    {
        var m = instance.savegameDataMapItem;
        m.spawnSubscene = subscene;
        m.spawnSavepoint = savepoint;
        if (new SavepointManager.SavepointIndex(subscene, savepoint) > new SavepointManager.SavepointIndex(m.progressionSubscene, m.progressionSavepoint))
        {
            m.progressionSubscene = subscene;
            m.progressionSavepoint = savepoint;
        }
    }

    /// <summary>The player's boy reached a savepoint: it becomes the checkpoint and the game saves.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnSavepointTrigger(Savepoint savepoint)
    {
        SetSavepoint(savepoint.index.subscene, savepoint.index.savepoint);
        PersistentDataManager.instance.persistentData.values["savepoint " + savepoint.index] = 1;
        var info = User.GameProgression.gameInfo;
        if (savepoint.index > info.UnlockedIndex) info.UnlockedIndex = savepoint.index;
        Debug.Log("[Game] savepoint " + savepoint.index);
        StorageBase.instance.Save();
    }
}

/// <summary>The level's lasting state, as named values.</summary>
public class PersistentData
{
    public Dictionary<string, int> values = new Dictionary<string, int>();

    public void Serialize(BinaryWriter w)
    {
        w.Write(values.Count);
        foreach (var kv in values) { w.Write(kv.Key); w.Write(kv.Value); }
    }

    public void Unserialize(BinaryReader r)
    {
        var read = new Dictionary<string, int>();
        for (int n = r.ReadInt32(); n > 0; n--) read[r.ReadString()] = r.ReadInt32();
        values = read;
    }
}

public class PersistentDataManager
{
    public static PersistentDataManager instance;
    public PersistentData persistentData = new PersistentData();
}

/// <summary>Writes the savegame to a file in the game's folder and reads it at start.</summary>
public class StorageBase
{
    public static StorageBase instance;
    public static string Folder = Environment.CurrentDirectory;
    public static string File => Path.Combine(Folder, "SaveData", "savegame.txt");
    public int saves;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        var m = Savegame.instance.savegameDataMapItem;
        var data = new MemoryStream();
        var w = new BinaryWriter(data);
        PersistentDataManager.instance.persistentData.Serialize(w);
        w.Flush();
        var u = User.GameProgression.gameInfo.UnlockedIndex;
        Directory.CreateDirectory(Path.GetDirectoryName(File));
        System.IO.File.WriteAllLines(File, new[]
        {
            m.spawnSubscene + " " + m.spawnSavepoint + " " + m.progressionSubscene + " " + m.progressionSavepoint,
            u.subscene + " " + u.savepoint,
            Convert.ToBase64String(data.ToArray()),
        });
        saves++;
    }

    public void Load()
    {
        if (!System.IO.File.Exists(File)) return;
        try
        {
            var lines = System.IO.File.ReadAllLines(File);
            var n = lines[0].Split(' ').Select(int.Parse).ToArray();
            var m = Savegame.instance.savegameDataMapItem;
            m.spawnSubscene = n[0]; m.spawnSavepoint = n[1]; m.progressionSubscene = n[2]; m.progressionSavepoint = n[3];
            var u = lines[1].Split(' ').Select(int.Parse).ToArray();
            User.GameProgression.gameInfo.UnlockedIndex = new SavepointManager.SavepointIndex(u[0], u[1]);
            PersistentDataManager.instance.persistentData.Unserialize(new BinaryReader(new MemoryStream(Convert.FromBase64String(lines[2]))));
        }
        catch (Exception e) { Debug.LogWarning("[Game] savegame not read: " + e.Message); }
    }
}

/// <summary>
/// Keeps loaded the subscenes near the player's boy and those that a callback asked for this
/// frame; the others are switched off.
/// </summary>
public class SubsceneCullingManager : MonoBehaviour
{
    public delegate bool OverLapCallback(ref Bounds bounds);
    public static SubsceneCullingManager instance;
    readonly List<OverLapCallback> overlapping = new List<OverLapCallback>();

    void Awake() => instance = this;

    public void AddLoadOverlapping(OverLapCallback callback) => overlapping.Add(callback);

    void LateUpdate()
    {
        var asked = new List<Bounds>();
        foreach (var c in overlapping) { var b = new Bounds(); if (c(ref b)) asked.Add(b); }
        overlapping.Clear();
        var level = Level.Current;
        if (level == null) return;
        Boy boy = ScriptGlobals.boy;
        for (int s = 0; s < level.subscenes.Count; s++)
        {
            float from = SavepointManager.GetSavepointPosition(s, 0).x - 10f, to = from + 3 * SavepointManager.Spacing;
            bool near = boy && boy.pos3.x > from - 20f && boy.pos3.x < to + 20f;
            bool kept = asked.Any(b => b.center.x + b.size.x / 2 > from && b.center.x - b.size.x / 2 < to);
            if (level.subscenes[s].activeSelf != (near || kept)) level.subscenes[s].SetActive(near || kept);
        }
    }
}
