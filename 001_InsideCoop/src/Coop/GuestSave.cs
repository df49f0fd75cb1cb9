/*
 * Swaps a guest's save state around a stay in the host's level. Snapshot copies the guest's spawn
 * and progression savepoint pairs, his serialized persistent data and the unlocked index into
 * static fields. ApplyHost then sets the host's savepoint and loads the host's bytes, and Restore
 * writes the kept values back. One saved flag pairs the calls: a repeated Snapshot keeps the first
 * copy, and Restore does nothing without one. Errors while reading or writing persistent data are
 * logged as warnings, never thrown.
 */
using System;
using System.IO;

namespace InsideCoop.Coop
{
    // The host's checkpoint and level data are applied on a guest for the host's level. The
    // guest's own checkpoint, progression savepoint and level data are kept before that
    // (Snapshot) and put back afterwards (Restore).
    //
    // The engine keeps gameInfo.UnlockedIndex, which opening a checkpoint can raise on a guest
    // whose checkpoint is elsewhere, so it is saved before and put back after as well.
    internal static class GuestSave
    {
        private static Savegame Game
        {
            get { return Savegame.instance; }
        }

        /// <summary>
        /// True from Snapshot until Restore; both methods check it, so the guest's values are
        /// captured once and written back once.
        /// </summary>
        private static bool saved;
        private static int spawnSub, spawnSp, progSub, progSp;
        private static byte[] data;
        private static SavepointManager.SavepointIndex unlocked;

        public static byte[] Serialize()
        {
            try
            {
                MemoryStream ms = new MemoryStream();
                BinaryWriter w = new BinaryWriter(ms);
                PersistentDataManager.instance.persistentData.Serialize(w);
                w.Flush();
                return ms.ToArray();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Guest] persistent data not written: " + e.Message);
                // An empty array on failure; Unserialize skips empty input, so Restore then leaves
                // the current level data in place.
                return new byte[0];
            }
        }

        private static void Unserialize(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return;
            try
            {
                PersistentDataManager.instance.persistentData.Unserialize(new BinaryReader(new MemoryStream(bytes)));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Guest] persistent data not read: " + e.Message);
            }
        }

        // Keeps the guest's own checkpoint once, until Restore puts it back.
        public static void Snapshot()
        {
            // Without the saved check, a second call after ApplyHost would capture the host's
            // checkpoint as the guest's own.
            if (Game == null || saved) return;
            Savegame.SavegameDataMapItem map = Game.savegameDataMapItem;
            spawnSub = map.spawnSubscene; spawnSp = map.spawnSavepoint;
            progSub = map.progressionSubscene; progSp = map.progressionSavepoint;
            data = Serialize();
            // If this throws, Unknown is kept and Restore leaves UnlockedIndex untouched.
            try { unlocked = User.GameProgression.gameInfo.UnlockedIndex; }
            catch { unlocked = SavepointManager.SavepointIndex.Unknown; }
            saved = true;
            Plugin.Log.LogInfo("[Guest] own checkpoint kept: (" + spawnSub + ", " + spawnSp + "), progression (" + progSub + ", " + progSp + "), " + (data == null ? 0 : data.Length) + " bytes of level data");
        }

        // The host's checkpoint and level data.
        public static void ApplyHost(SavepointManager.SavepointIndex index, byte[] hostData)
        {
            // No snapshot is taken here; unless Snapshot ran first, Restore returns early and the
            // host's values stay.
            Savegame.SetSavepoint(index.subscene, index.savepoint);
            Unserialize(hostData);
        }

        // Back to his own checkpoint.
        public static void Restore()
        {
            if (Game == null || !saved) return;
            // Cleared before writing back, so the next Snapshot captures fresh values.
            saved = false;
            Savegame.SavegameDataMapItem map = Game.savegameDataMapItem;
            map.spawnSubscene = spawnSub; map.spawnSavepoint = spawnSp;
            map.progressionSubscene = progSub; map.progressionSavepoint = progSp;
            Unserialize(data);
            try
            {
                if (unlocked != SavepointManager.SavepointIndex.Unknown) User.GameProgression.gameInfo.UnlockedIndex = unlocked;
            }
            catch { }
            Plugin.Log.LogInfo("[Guest] own checkpoint back: (" + spawnSub + ", " + spawnSp + ")");
        }
    }
}
