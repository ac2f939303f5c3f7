/*
 * Exercises how the armory ties its ammo reserve to a save through a save identity, running in
 * standalone mode where it writes that identity into the game's ES3 save files itself. A fresh
 * slot gets a pending key until it is saved, then the written identity keeps the key. A joined
 * client borrows the host's identity over named network messages, using "HOST#" keys. Each reserve
 * lives in a JSON file named after its key under the config folder's ZENRIRIXAmmoReserve
 * directory. SlotScope switches the host onto a test slot and clears its save and reserve files on
 * entry and exit. The pure policy helpers for key parsing, orphan detection and request back-off
 * are checked directly, and a child-process run checks what survives a restart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using MelvoDex;
using MelvoDex.Weapons;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace BetterArmory.Tests
{
    // Save identity and the per-save ammo reserve (standalone mode: no MelvoDex, the game's ES3 present).
    public class SaveJobsTests
    {
        /// <summary>
        /// The ES3 key under which a save file stores its identity. The tests read it back with
        /// ES3.Load to compare it with the identity part of the reserve key.
        /// </summary>
        private const string IdentityKey = "MelvoDex_SaveIdentity";
        /// <summary>
        /// A slot key is "LCSaveFile", one slot digit, "#", and a 32-character lower-case hex
        /// identity, the Guid "N" format. Group 1 is the digit and group 2 the identity.
        /// </summary>
        private static readonly Regex SlotKey = new Regex("^LCSaveFile(\\d)#([0-9a-f]{32})$");

        [Fact]
        public void WithoutUpgradesAndWithEs3TheStandaloneSourceIsChosen()
        {
            ArmoryHost.EnsureStarted();

            // With MelvoDex absent and ES3 present, the bridge runs in standalone mode, and the
            // log must show no fallback to having no identity.
            Assert.Equal(ArmorySaveMode.Standalone, ArmorySaveBridge.Mode);
            Assert.Contains("MelvoDex is not installed; Better Armory keeps its own save identity", ArmoryHost.Log);
            Assert.DoesNotContain("No save identity is available", ArmoryHost.Log);
        }

        [Fact]
        public void FreshSaveIsKeyedUnderAPendingIdentityThatTheSaveFileTakesOnceWritten()
        {
            ArmoryHost.EnsureStarted();
            using (new SlotScope(2))
            {
                EngineHost.Run(0.1f);
                // The slot has not been saved yet, so a key exists before any save file does.
                Assert.False(ES3.FileExists("LCSaveFile3"));
                Assert.True(ArmorySaveBridge.TryGetCurrentKey(out string pendingKey));
                Match match = SlotKey.Match(pendingKey);
                Assert.True(match.Success, pendingKey);
                // Slot index 2 maps to file number 3 (LCSaveFile3), and the key carries that file
                // number.
                Assert.Equal("3", match.Groups[1].Value);
                Assert.Contains("Reserved pending save identity for active fresh save 'LCSaveFile3': " + match.Groups[2].Value, ArmoryHost.Log);

                // After the first real save, the pending identity is written into the save file,
                // and the key does not change.
                GameNetworkManager.Instance.SaveGame();
                EngineHost.Run(0.1f);

                Assert.True(ArmorySaveBridge.TryGetCurrentKey(out string savedKey));
                Assert.Equal(pendingKey, savedKey);
                Assert.Equal(match.Groups[2].Value, ES3.Load(IdentityKey, "LCSaveFile3", ""));
            }
        }

        [Fact]
        public void JoinedClientTakesTheHostsIdentityOnlyWhenTheHostAnswers()
        {
            ArmoryHost.EnsureStarted();
            Assert.True(ArmorySaveBridge.TryGetCurrentKey(out string hostKey));
            // The host's own key is split to get the bare identity, which the client is later
            // expected to adopt.
            Assert.True(ArmoryHostSaveIdentity.TryExtractIdentity(hostKey, out string hostGuid));

            NetworkManager host = NetworkManager.Singleton;
            // The host answers a joining client's request with a reply addressed to that client.
            Assert.True(host.CustomMessagingManager.DeliverNamedMessage(ArmoryHostSaveIdentityNet.RequestMessage, 1, new byte[0]));
            Assert.Contains(host.CustomMessagingManager.SentMessages,
                m => m.Name == ArmoryHostSaveIdentityNet.ReplyMessage && m.TargetClientId == 1UL);
            NetworkManager client = new GameObject("JoinedClientPeer").AddComponent<NetworkManager>();
            // A client stores its reserve under "HOST#" plus the host's identity, so that file is
            // deleted in the finally block.
            string hostReserveFile = ReservePath("HOST#" + hostGuid);
            // The current log length is recorded so that only lines written during this test are
            // searched.
            int logStart = ArmoryHost.Log.Length;
            try
            {
                client.SetClientId(1);
                client.StartClient();
                // Runs slightly past the no-reply warning time in 0.05 s steps, so the client
                // keeps asking without getting any answer.
                EngineHost.Run(ArmoryHostSaveIdentity.NoReplyWarningSeconds + 1f, 0.05f);

                // It asked the host (on the back-off, not every frame), heard nothing, warned and keeps no key.
                int requests = client.CustomMessagingManager.SentMessages.Count(m =>
                    m.Name == ArmoryHostSaveIdentityNet.RequestMessage && m.TargetClientId == NetworkManager.ServerClientId);
                // At 0.05 s steps, asking every frame would send far more than six requests. The
                // back-off keeps the count between two and six.
                Assert.InRange(requests, 2, 6);
                Assert.Contains("The host has not sent its save identity", ArmoryHost.Log.Substring(logStart));
                Assert.False(ArmorySaveBridge.TryGetCurrentKey(out _));

                // The reply carries the host identity serialized the same way the netcode side
                // expects it.
                Assert.True(client.CustomMessagingManager.DeliverNamedMessage(
                    ArmoryHostSaveIdentityNet.ReplyMessage, NetworkManager.ServerClientId, IdentityReply(hostGuid)));
                EngineHost.Run(0.1f);

                Assert.True(ArmorySaveBridge.TryGetCurrentKey(out string clientKey));
                Assert.Equal("HOST#" + hostGuid, clientKey);
                Assert.Equal("HOST#" + hostGuid, ArmoryHostSaveIdentity.CurrentHostSaveKey);
                AmmoReserve.Add(WeaponAmmoType.Fuel, 5);
                // The client's reserve is written to the host-keyed file at once: 5 fuel added
                // shows up as 5.
                Assert.Equal(5, ReadJson(hostReserveFile, "fuel"));
            }
            finally
            {
                client.Shutdown();
                UnityEngine.Object.Destroy(client.gameObject);
                // The host peer is the current network manager again, as before the client started.
                typeof(NetworkManager).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(host, null);
                EngineHost.Run(0.1f);
                File.Delete(hostReserveFile);
            }
            // Back on the host, the key is the same one the test started with.
            Assert.True(ArmorySaveBridge.TryGetCurrentKey(out string keyAfter));
            Assert.Equal(hostKey, keyAfter);
        }

        [Fact]
        public void ReserveIsKeptPerSaveGrantedOnceAndReadBackFromItsFile()
        {
            ArmoryHost.EnsureStarted();
            // Binding the existing section and key returns the live entry, so changing Value
            // changes the starting reserve the plug-in uses.
            var startingShells = Plugin.Instance.Config.Bind("Ammo: Shotgun Shells", "Starting Reserve", 0, "");
            int oldStarting = startingShells.Value;
            int changes = 0;
            // Counts Changed events, to show that one event fires per change and that starting the
            // slot does not raise one.
            Action onChanged = () => changes++;
            AmmoReserve.Changed += onChanged;
            try
            {
                startingShells.Value = 6;
                using (new SlotScope(1))
                {
                    // Saving a fresh slot grants the starting reserve of 6 shells and writes it to
                    // the slot's reserve file.
                    GameNetworkManager.Instance.SaveGame();
                    Assert.Equal(6, AmmoReserve.Get(WeaponAmmoType.ShotgunShells));
                    Assert.True(ArmorySaveBridge.TryGetCurrentKey(out string key));
                    Assert.StartsWith("LCSaveFile2#", key);
                    Assert.Equal(6, ReadReserve(key, "shotgunShells"));

                    AmmoReserve.Add(WeaponAmmoType.ShotgunShells, 3);
                    // Adding 3 to the 6 shells fires one event, and the file then holds 9.
                    Assert.Equal(1, changes);
                    Assert.Equal(9, ReadReserve(key, "shotgunShells"));
                    // Consuming all 9 succeeds and fires the second event.
                    Assert.True(AmmoReserve.TryConsume(WeaponAmmoType.ShotgunShells, 9));
                    Assert.Equal(2, changes);

                    // Another save has its own reserve; back on this one its file is read again and not granted twice.
                    GameNetworkManager.Instance.currentSaveFileName = "LCSaveFile1";
                    // Switching to slot 0 and reading from it makes the reserve load that save's
                    // own file.
                    GameNetworkManager.Instance.saveFileNum = 0;
                    AmmoReserve.Get(WeaponAmmoType.ShotgunShells);
                    GameNetworkManager.Instance.currentSaveFileName = "LCSaveFile2";
                    GameNetworkManager.Instance.saveFileNum = 1;
                    // The file is edited on disk while the other slot is active. This relies on
                    // the JSON being written as "fuel": 0, with a space.
                    File.WriteAllText(ReservePath(key), File.ReadAllText(ReservePath(key)).Replace("\"fuel\": 0", "\"fuel\": 40"));
                    // Back on this slot, the shells stay at 0, so the starting 6 is not granted a
                    // second time. Fuel reads 40, which proves the values were read again from the
                    // edited file.
                    Assert.Equal(0, AmmoReserve.Get(WeaponAmmoType.ShotgunShells));
                    Assert.Equal(40, AmmoReserve.Get(WeaponAmmoType.Fuel));
                }
            }
            finally
            {
                AmmoReserve.Changed -= onChanged;
                startingShells.Value = oldStarting;
            }
        }

        [Fact]
        public void DeletingOrResettingASaveDeletesItsReserveFile()
        {
            ArmoryHost.EnsureStarted();
            using (new SlotScope(2))
            {
                string deletedKey = SavedSlotWithReserve();
                // Deleting through the game's button for slot 2 removes both LCSaveFile3 and the
                // reserve file of its key.
                WithDeleteButton(2, button => button.DeleteFile());
                Assert.False(ES3.FileExists("LCSaveFile3"));
                Assert.False(File.Exists(ReservePath(deletedKey)));

                string resetKey = SavedSlotWithReserve();
                // After a delete, the slot gets a new identity, so the next save's key differs
                // from the old one.
                Assert.NotEqual(deletedKey, resetKey);
                GameNetworkManager.Instance.ResetSavedGameValues();
                Assert.False(ES3.FileExists("LCSaveFile3"));
                Assert.False(File.Exists(ReservePath(resetKey)));
                // A vanilla reset of save values also removes the slot's reserve, and the count it
                // logs is 1.
                Assert.Contains("after vanilla save-value reset; removed 1 reserve file(s)", ArmoryHost.Log);
            }
        }

        // A second start of the plug-in (child process) on the same save: same key, same counts, orphans removed.
        [Fact]
        public void NextStartOnTheSameSaveKeepsItsKeyAndCountsAndDropsOrphanedReserves()
        {
            // A separate temporary folder is used so the child run has its own saves and config
            // and leaves the shared host untouched.
            string folder = Path.Combine(Path.GetTempPath(), "BetterArmory-save-child-" + Guid.NewGuid().ToString("N"));
            string config = Path.Combine(folder, "config");
            try
            {
                Directory.CreateDirectory(config);
                // The test binaries are copied so the child process can start the plug-in from the
                // temporary folder.
                foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
                {
                    File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
                }
                // A save made before the plug-in was installed: it has no identity yet.
                string save = Path.Combine(folder, "Saves", "LCSaveFile1");
                // The save holds only a credits value and no identity, so the first run has to
                // create one.
                ES3.Save("groupCredits", 60, save);

                string log1 = ArmoryHost.RunExample(folder, config);
                Assert.Contains("MelvoDex is not installed", log1);
                // The identity the first run wrote into the save is read back here, and the log
                // must name the same one.
                string guid = (string)ES3.Load(IdentityKey, save, "");
                Assert.Contains("Created save identity for 'LCSaveFile1': " + guid, log1);
                string reserve = Path.Combine(config, "ZENRIRIXAmmoReserve", "LCSaveFile1#" + guid + ".json");
                Assert.True(File.Exists(reserve));

                // Between the sessions: 2 shells were collected, the starting reserve was raised, and reserve files of
                // saves that are gone (another slot without a save, an older identity of this slot) or of a host stay.
                File.WriteAllText(reserve, File.ReadAllText(reserve).Replace("\"shotgunShells\": 0", "\"shotgunShells\": 2"));
                string cfg = Path.Combine(config, "com.zenririx.betterarmory.cfg");
                // The lazy match stays inside the Shotgun Shells section, because [^\[] cannot run
                // into the next section, and it sets only that section's Starting Reserve from 0
                // to 6.
                File.WriteAllText(cfg, Regex.Replace(File.ReadAllText(cfg),
                    "(\\[Ammo: Shotgun Shells\\][^\\[]*?Starting Reserve = )0", "${1}6"));
                // Slot LCSaveFile2 has no save here, so a reserve keyed to it is an orphan.
                string otherSlot = Path.Combine(config, "ZENRIRIXAmmoReserve", "LCSaveFile2#" + Guid.NewGuid().ToString("N") + ".json");
                // A reserve for this slot under a different identity is also an orphan.
                string olderIdentity = Path.Combine(config, "ZENRIRIXAmmoReserve", "LCSaveFile1#" + Guid.NewGuid().ToString("N") + ".json");
                // Host-keyed reserves are never owned by a local slot, so cleanup must keep this
                // one.
                string hostReserve = Path.Combine(config, "ZENRIRIXAmmoReserve", "HOST#" + Guid.NewGuid().ToString("N") + ".json");
                foreach (string path in new[] { otherSlot, olderIdentity, hostReserve })
                {
                    File.Copy(reserve, path);
                }

                string log2 = ArmoryHost.RunExample(folder, config);
                // The identity stays the same across runs, and neither a new nor a pending
                // identity is logged.
                Assert.Equal(guid, (string)ES3.Load(IdentityKey, save, ""));
                Assert.DoesNotContain("Created save identity", log2);
                Assert.DoesNotContain("Reserved pending save identity", log2);
                Assert.Contains("after startup orphan reconciliation; removed 2 reserve file(s)", log2);
                Assert.False(File.Exists(otherSlot));
                Assert.False(File.Exists(olderIdentity));
                Assert.True(File.Exists(hostReserve));
                // The shells read 2, not 6, so a raised starting reserve is not applied to a
                // reserve that already exists.
                Assert.Equal(2, ReadJson(reserve, "shotgunShells"));
                // Exactly two files remain, the live slot reserve and the host reserve, compared
                // as sorted names.
                Assert.Equal(new[] { Path.GetFileName(hostReserve), Path.GetFileName(reserve) }.OrderBy(n => n),
                    Directory.GetFiles(Path.GetDirectoryName(reserve)).Select(Path.GetFileName).OrderBy(n => n));
            }
            finally
            {
                // A failed delete of the temporary folder is ignored so that cleanup cannot fail
                // the test.
                try { Directory.Delete(folder, true); } catch (IOException) { }
            }
        }

        [Fact]
        public void ReserveKeysBelongToAManagedSlotOrToAHost()
        {
            string guid = Guid.NewGuid().ToString("N");

            Assert.True(SaveIdentityCleanupPolicy.TryGetManagedSlotName("LCSaveFile2#" + guid, out string slot));
            Assert.Equal("LCSaveFile2", slot);
            // Whitespace is trimmed and case is normalized, so " lcsavefile3 " comes back as
            // "LCSaveFile3".
            Assert.True(SaveIdentityCleanupPolicy.TryGetManagedSlotName(" lcsavefile3 ", out slot));
            Assert.Equal("LCSaveFile3", slot);
            // A slot name followed by "#" with no identity is not a managed key.
            Assert.False(SaveIdentityCleanupPolicy.TryGetManagedSlotName("LCSaveFile1#", out _));
            // Slot 4 is refused, and "HOST#" keys are not slot keys.
            Assert.False(SaveIdentityCleanupPolicy.TryGetManagedSlotName("LCSaveFile4#" + guid, out _));
            Assert.False(SaveIdentityCleanupPolicy.TryGetManagedSlotName("HOST#" + guid, out _));
            // A bare slot name without "#" is the legacy key form.
            Assert.True(SaveIdentityCleanupPolicy.IsLegacyBareSlotKey("LCSaveFile1"));
            Assert.False(SaveIdentityCleanupPolicy.IsLegacyBareSlotKey("LCSaveFile1#" + guid));

            Assert.True(ArmoryHostSaveIdentity.TryExtractIdentity("HOST#" + guid, out string identity));
            Assert.Equal(guid, identity);
            Assert.True(ArmoryHostSaveIdentity.TryExtractIdentity("LCSaveFile1#" + guid, out identity));
            Assert.Equal(guid, identity);
            // Extraction needs a non-empty prefix before "#" and a 32-character "N" identity after
            // it. The hyphenated "D" form is refused.
            Assert.False(ArmoryHostSaveIdentity.TryExtractIdentity("#" + guid, out _));
            Assert.False(ArmoryHostSaveIdentity.TryExtractIdentity("HOST#", out _));
            Assert.False(ArmoryHostSaveIdentity.TryExtractIdentity("HOST#" + Guid.NewGuid().ToString("D"), out _));

            // A delete-button index maps to the file with one higher number, for indexes 0 to 2
            // only. Index 3 and -1 give null.
            Assert.Equal("LCSaveFile1", ArmorySaveLifecycle.SaveFileNameForDeleteIndex(0));
            Assert.Equal("LCSaveFile3", ArmorySaveLifecycle.SaveFileNameForDeleteIndex(2));
            Assert.Null(ArmorySaveLifecycle.SaveFileNameForDeleteIndex(3));
            Assert.Null(ArmorySaveLifecycle.SaveFileNameForDeleteIndex(-1));
        }

        [Fact]
        public void OrphansAreReservesOfMissingSavesOrOfAnotherIdentityNeverOfUnknownSlots()
        {
            string live = "LCSaveFile1#" + Guid.NewGuid().ToString("N");
            string stale = "LCSaveFile1#" + Guid.NewGuid().ToString("N");
            string gone = "LCSaveFile2#" + Guid.NewGuid().ToString("N");
            string unknown = "LCSaveFile3#" + Guid.NewGuid().ToString("N");
            string host = "HOST#" + Guid.NewGuid().ToString("N");
            // Each snapshot lists a slot name, two flags and the identity recorded in that slot's
            // save, or null.
            var snapshots = new[]
            {
                new SaveSlotSnapshot("LCSaveFile1", true, true, live),
                new SaveSlotSnapshot("LCSaveFile2", true, false, null),
                new SaveSlotSnapshot("LCSaveFile3", false, false, null),
            };

            List<string> orphans = SaveIdentityCleanupPolicy.FindOrphans(
                new List<string> { live, stale, "LCSaveFile1", gone, "LCSaveFile2", unknown, host }, snapshots);
            // The live key and the bare key of slot 1 stay. The stale identity of slot 1 goes, as
            // do both keys of slot 2, whose second flag is false. Slot 3's key, with both flags
            // false, and the host key stay. The orphans come back in input order.
            Assert.Equal(new[] { stale, gone, "LCSaveFile2" }, orphans);

            // A save that exists without an identity yet keeps every reserve of its slot.
            var noIdentity = new[] { new SaveSlotSnapshot("LCSaveFile1", true, true, null) };
            // Without a recorded identity there is nothing to compare against, so neither the
            // stale key nor the bare key is removed.
            Assert.Empty(SaveIdentityCleanupPolicy.FindOrphans(new List<string> { stale, "LCSaveFile1" }, noIdentity));
        }

        [Fact]
        public void HostIdentityRequestsBackOffFromOneAndAHalfSecondsDoublingUpToThirty()
        {
            ArmoryHost.EnsureStarted();
            // Clearing resets the back-off so the first request is due at once. It runs again in
            // finally so no back-off state leaks into other tests.
            ArmoryHostSaveIdentity.Clear("test");
            try
            {
                Assert.True(ArmoryHostSaveIdentity.IsRequestDue());
                // Each wait doubles the one before, from 1.5 s, and is capped at 30 s.
                foreach (float wait in new[] { 1.5f, 3f, 6f, 12f, 24f, 30f, 30f })
                {
                    ArmoryHostSaveIdentity.MarkRequestSent();
                    // For example, with the 6 s wait, the request is not due after 5.75 s.
                    EngineHost.Run(wait - 0.25f, 0.25f);
                    Assert.False(ArmoryHostSaveIdentity.IsRequestDue(), "asked again before " + wait + " s");
                    // Half a second more, 6.25 s in all, and the request is due, so the wait is
                    // checked to within 0.25 s either way.
                    EngineHost.Run(0.5f, 0.25f);
                    Assert.True(ArmoryHostSaveIdentity.IsRequestDue(), "not due after " + wait + " s");
                }
            }
            finally
            {
                ArmoryHostSaveIdentity.Clear("test");
            }
        }

        [Fact]
        public void UnreadableSaveGivesNoKeyAndIsReadAgainOnlyAfterTheRetryDelay()
        {
            ArmoryHost.EnsureStarted();
            using (new SlotScope(2))
            {
                string path = Path.Combine(ES3.SaveFolder, "LCSaveFile3");
                // Writing text that is not a valid save makes reading the identity fail.
                File.WriteAllText(path, "{ not a save");
                Assert.False(ArmorySaveBridge.TryGetCurrentKey(out _));
                Assert.Contains("Save identity unavailable for 'LCSaveFile3'", ArmoryHost.Log);

                // The file is removed, but the earlier failure is remembered until the retry delay
                // has passed, so no key appears before then.
                File.Delete(path);
                EngineHost.Run(ArmorySaveIdentity.FailedRetrySeconds - 0.5f, 0.25f);
                Assert.False(ArmorySaveBridge.TryGetCurrentKey(out _));
                EngineHost.Run(1f, 0.25f);
                // Once the delay has passed, the read is tried again and the missing file gives a
                // fresh pending key for slot 3.
                Assert.True(ArmorySaveBridge.TryGetCurrentKey(out string key));
                Assert.StartsWith("LCSaveFile3#", key);
            }
        }

        // The host's save slot for one test: the slot's save starts and ends deleted (through the game's delete
        // button, as a player would), and the host is back on its own slot afterwards.
        private sealed class SlotScope : IDisposable
        {
            /// <summary>
            /// The 0-based slot index. Its save file is "LCSaveFile" plus (slot + 1).
            /// </summary>
            private readonly int _slot;
            /// <summary>
            /// The host's slot number and file name before the scope, restored in Dispose.
            /// </summary>
            private readonly int _oldNum;
            private readonly string _oldName;

            internal SlotScope(int slot)
            {
                _slot = slot;
                _oldNum = GameNetworkManager.Instance.saveFileNum;
                _oldName = GameNetworkManager.Instance.currentSaveFileName;
                // The slot is cleared before switching to it, so each test starts without a save
                // or reserve for that slot.
                DeleteSlot(slot);
                GameNetworkManager.Instance.saveFileNum = slot;
                GameNetworkManager.Instance.currentSaveFileName = "LCSaveFile" + (slot + 1);
            }

            public void Dispose()
            {
                // The host goes back to its own slot before the test slot is deleted, then a frame
                // is run so the deletion's deferred work finishes.
                GameNetworkManager.Instance.saveFileNum = _oldNum;
                GameNetworkManager.Instance.currentSaveFileName = _oldName;
                DeleteSlot(_slot);
                EngineHost.Run(0.1f);
            }

            private static void DeleteSlot(int slot)
            {
                if (!ES3.FileExists("LCSaveFile" + (slot + 1)))
                {
                    // Nothing on disk to delete: a save file is written so the game's delete has something to remove.
                    ES3.Save("groupCredits", 60, "LCSaveFile" + (slot + 1));
                }
                // The game's delete button clears the save through the same path a player uses, so
                // the armory's delete handling runs too.
                WithDeleteButton(slot, button => button.DeleteFile());
                // Any reserve files left for the slot under any identity are also removed, matched
                // by the pattern "LCSaveFileN#*".
                foreach (string file in ReserveFiles("LCSaveFile" + (slot + 1) + "#*"))
                {
                    File.Delete(file);
                }
            }
        }

        private static string SavedSlotWithReserve()
        {
            // Saves the current slot, then adds one fuel so the reserve file is written. It
            // returns the key after checking that both the save and the reserve file exist.
            GameNetworkManager.Instance.SaveGame();
            AmmoReserve.Add(WeaponAmmoType.Fuel, 1);
            Assert.True(ArmorySaveBridge.TryGetCurrentKey(out string key));
            Assert.True(ES3.FileExists(GameNetworkManager.Instance.currentSaveFileName));
            Assert.True(File.Exists(ReservePath(key)), key);
            return key;
        }

        private static void WithDeleteButton(int fileToDelete, Action<DeleteFileButton> use)
        {
            // A temporary delete button is set to the slot index and used, then destroyed even if
            // the action throws.
            var button = new GameObject("DeleteFileButton").AddComponent<DeleteFileButton>();
            try
            {
                button.fileToDelete = fileToDelete;
                use(button);
            }
            finally
            {
                UnityEngine.Object.Destroy(button.gameObject);
            }
        }

        private static byte[] IdentityReply(string identity)
        {
            // The buffer is sized from the identity string, and Allocator.Temp memory is freed
            // when the using scope disposes the writer.
            using var writer = new FastBufferWriter(FastBufferWriter.GetWriteSize(identity), Allocator.Temp);
            var value = new FixedString64Bytes(identity);
            // The identity is written as a 64-byte fixed string, which holds the 32-character
            // identity.
            writer.WriteValueSafe(in value, new FastBufferWriter.ForFixedStrings());
            return writer.ToArray();
        }

        private static string ReserveFolder => Path.Combine(ArmoryHost.ConfigFolder, "ZENRIRIXAmmoReserve");

        private static string ReservePath(string key) => Path.Combine(ReserveFolder, key + ".json");

        /// <summary>
        /// When the reserve folder does not exist yet, an empty list is returned instead of letting
        /// Directory.GetFiles throw.
        /// </summary>
        private static IEnumerable<string> ReserveFiles(string pattern) =>
            Directory.Exists(ReserveFolder) ? Directory.GetFiles(ReserveFolder, pattern + ".json") : new string[0];

        private static int ReadReserve(string key, string field) => ReadJson(ReservePath(key), field);

        private static int ReadJson(string path, string field)
        {
            using JsonDocument json = JsonDocument.Parse(File.ReadAllText(path));
            // GetProperty throws when the field is missing, so a missing field fails the calling
            // test instead of reading as zero.
            return json.RootElement.GetProperty(field).GetInt32();
        }
    }
}
