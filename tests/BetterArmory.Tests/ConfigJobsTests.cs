/*
 * Tests the plug-in's config jobs: carrying and pruning old settings at start, the developer file,
 * the host-to-client settings snapshot, and the keybinds. Start-time jobs run as child processes
 * of the example on fresh temp config folders, and their results are read back with a small cfg
 * parser. Rules are checked in-process on separate ConfigFile objects or on the static
 * ArmoryHostSettings. Tests that touch the shared in-process host restore every static value they
 * change, in finally blocks. The snapshot helpers mirror the wire format: a version byte, an int32
 * entry count, then one triple of length-prefixed strings per entry, with an extra int32 length
 * prefix when the snapshot is delivered as a message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using MelvoDex.Weapons;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace BetterArmory.Tests
{
    public class ConfigJobsTests
    {
        /// <summary>
        /// These three names are the plug-in's own cfg, the optional developer file, and the state
        /// file that holds the migration stamps, all in the config folder.
        /// </summary>
        private const string OwnCfg = "com.zenririx.betterarmory.cfg";
        private const string DevCfg = "BetterArmory.dev.cfg";
        private const string StateTxt = "BetterArmory.state.txt";

        // ---------------------------------------------------------------- jobs, from the start

        [Fact]
        public void StartAdoptsAnOldConfigPrunesRetunesStampsOnceAndASecondStartChangesNothing()
        {
            string folder = NewFolder();
            string own = Path.Combine(folder, OwnCfg);
            File.WriteAllText(own,
                "[Weapon: Flame Thrower]\nShop Price = 133\n[Ammo: Heavy Caliber Rounds]\nShop Price = 44\n" +
                "[Ammo]\nRounds Per Shotgun Shells Box = 7\nPickup Mode = Grab\n[Weapons]\nMuzzle Flash Scale = 2\n" +
                "[Weapon: Revolver]\nMagazine Size = 5\n[Weapon: Fire Axe]\nSwing Cadence Seconds = 1.1\n");
            string predecessor = Path.Combine(folder, "com.zenririx.upgrades.cfg");
            File.WriteAllText(predecessor, "[Ammo]\nRounds Per Shotgun Shells Box = 3\nRounds Per Fuel Tank = 77\n");

            // A child process, because this start must run on a config folder of its own, not on
            // the in-process host's.
            string log = RunStart(folder);

            var cfg = ReadCfg(own);
            // The old section name is carried to the new one with its value, 133.
            Assert.Equal("133", cfg["Weapon: Flamethrower::Shop Price"]);
            Assert.Equal("44", cfg["Ammo: Rifle Rounds::Shop Price"]);
            // Both files hold the old shotgun key; the own file's 7 beats the predecessor's 3.
            Assert.Equal("7", cfg["Ammo: Shotgun Shells::Rounds Per Box"]);
            // Fuel appears only in the predecessor, so its 77 is carried.
            Assert.Equal("77", cfg["Ammo: Fuel::Rounds Per Box"]);
            // The old section names and the retired keys are all gone from the saved file.
            foreach (string gone in new[] { "Weapon: Flame Thrower::Shop Price", "Ammo: Heavy Caliber Rounds::Shop Price", "Ammo::Pickup Mode", "Weapons::Muzzle Flash Scale" })
                Assert.False(cfg.ContainsKey(gone), gone);
            // The own file's old magazine value of 5 is retuned to the current default, read from
            // the default comment BepInEx writes above the entry.
            Assert.Equal(DefaultOf(own, "Weapon: Revolver", "Magazine Size"), cfg["Weapon: Revolver::Magazine Size"]);
            Assert.Equal(DefaultOf(own, "Weapon: Fire Axe", "Swing Cadence Seconds"), cfg["Weapon: Fire Axe::Swing Cadence Seconds"]);
            Assert.NotEqual("5", cfg["Weapon: Revolver::Magazine Size"]);
            var state = ReadCfg(Path.Combine(folder, StateTxt));
            // The stamps have no section, so ReadCfg files them under an empty section name,
            // giving the key "::" plus the stamp.
            foreach (string stamp in ArmoryConfigMigration.StampKeys)
                Assert.Equal("1", state["::" + stamp]);
            // The predecessor file is read but never written.
            Assert.Equal("[Ammo]\nRounds Per Shotgun Shells Box = 3\nRounds Per Fuel Tank = 77\n", File.ReadAllText(predecessor));
            // One save of the config, before the stamps were written.
            Assert.True(File.GetLastWriteTimeUtc(own) <= File.GetLastWriteTimeUtc(Path.Combine(folder, StateTxt)));
            Assert.Contains("Removed 2 settings from " + OwnCfg, log);

            // The second start must leave both files byte-for-byte and time-for-time unchanged,
            // and log nothing under the migration tag.
            string[] files = { own, Path.Combine(folder, StateTxt) };
            var before = files.Select(f => (File.ReadAllText(f), File.GetLastWriteTimeUtc(f))).ToList();
            string second = RunStart(folder);
            Assert.Equal(before, files.Select(f => (File.ReadAllText(f), File.GetLastWriteTimeUtc(f))).ToList());
            Assert.DoesNotContain("[ZENRIRIXArmoryConfig]", second);
        }

        [Fact]
        public void DeveloperFileIsOnlyReadWhenPresentAndAnUnreadableOneLeavesTheDefaults()
        {
            ArmoryHost.EnsureStarted();
            // The in-process host started with no developer file: the value keeps its default of
            // 0, and no file is created.
            Assert.Equal(0, Plugin.WeaponsDevGrantShells.Value);
            Assert.False(File.Exists(Path.Combine(ArmoryHost.ConfigFolder, DevCfg)));

            string present = NewFolder();
            string devPath = Path.Combine(present, DevCfg);
            File.WriteAllText(devPath, "[Weapons]\nDev Grant Shells When Empty = 12\n");
            RunStart(present);
            // Carriage returns are stripped so the multi-line Contains checks hold on Windows line
            // endings too.
            string written = File.ReadAllText(devPath).Replace("\r", "");
            // Read into the bound entry (written back under its description), other entries added with defaults.
            Assert.Contains("# Default value: 0\nDev Grant Shells When Empty = 12\n", written);
            Assert.Contains("FP Prop Scale Mult = 1", written);

            string locked = NewFolder();
            string lockedPath = Path.Combine(locked, DevCfg);
            File.WriteAllText(lockedPath, "[Weapons]\nDev Grant Shells When Empty = 12\n");
            string log;
            // The exclusive handle is held for the whole child run, so the child's read of the
            // file fails.
            using (new FileStream(lockedPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                log = RunStart(locked);
            Assert.Contains("Could not read " + DevCfg + "; developer settings use their defaults this session", log);
            // After the failed read, the file is left exactly as written and no ".unused" file
            // appears beside it.
            Assert.Equal("[Weapons]\nDev Grant Shells When Empty = 12\n", File.ReadAllText(lockedPath));
            Assert.Empty(Directory.GetFiles(locked, "*.unused"));
        }

        [Fact]
        public void HostAnswersARequestAndAClientTakesTheHostSnapshotOrFallsBackWithATip()
        {
            ArmoryHost.EnsureStarted();
            // Kept so that NetworkManager.Singleton can be put back after the client peers replace
            // it.
            NetworkManager host = NetworkManager.Singleton;
            EngineHost.Run(0.1f);

            // As host: a client's request is answered with the host's values.
            var sent = host.CustomMessagingManager.SentMessages;
            // Only messages sent after this count are checked, so earlier traffic on the shared
            // host is ignored.
            int at = sent.Count;
            // A request from client 41 with an empty payload must bring exactly one snapshot
            // answer, addressed to 41.
            Assert.True(host.CustomMessagingManager.DeliverNamedMessage(ArmoryHostSettingsNet.RequestMessage, 41, Array.Empty<byte>()));
            var answer = sent.Skip(at).Single(m => m.Name == ArmoryHostSettingsNet.SnapshotMessage);
            Assert.Equal(41UL, answer.TargetClientId);
            var values = DecodeSnapshot(answer.Bytes);
            // The answer holds one value per sent key, with bools written as lowercase "true" or
            // "false".
            Assert.Equal(ArmoryHostSettings.SentKeys.Count, values.Count);
            bool ownGroundFire = Plugin.GroundFireEnabled.Entry.Value;
            Assert.Equal(ownGroundFire ? "true" : "false", values["Ground Fire::Enabled"]);

            // The catalogue's revolver config object, read again later to see that the catalogues
            // follow the applied settings.
            WeaponConfig revolver = WeaponCatalog.OwnNative().First(w => w.Id == "revolver");
            int ownMagazine = revolver.MagazineSize;
            var tips = HUDManager.Instance.tipsShown;
            try
            {
                // As client: the host's snapshot replaces the host settings and the catalogues follow.
                NetworkManager client = StartClientPeer(5);
                Assert.Contains(client.CustomMessagingManager.SentMessages, m => m.Name == ArmoryHostSettingsNet.RequestMessage && m.TargetClientId == 0);
                // The snapshot flips ground fire, raises the magazine by 3, and adds one unknown
                // key, which is counted as skipped.
                byte[] snapshot = EncodeSnapshot(("Ground Fire", "Enabled", ownGroundFire ? "false" : "true"), ("Weapon: Revolver", "Magazine Size", (ownMagazine + 3).ToString()), ("No Such", "Key", "1"));
                // Framed adds the int32 length prefix that the message path carries in front of
                // the snapshot.
                Assert.True(client.CustomMessagingManager.DeliverNamedMessage(ArmoryHostSettingsNet.SnapshotMessage, 0, Framed(snapshot)));
                Assert.True(ArmoryHostSettings.UsingHostSettings);
                Assert.Equal(!ownGroundFire, Plugin.GroundFireEnabled.Value);
                Assert.Equal(ownMagazine + 3, revolver.MagazineSize);
                Assert.Equal(1, ArmoryHostSettings.SnapshotSkippedCount);
                Assert.False(ArmoryContentConfig.WaitingForHostSettings);

                // Another lobby where nothing arrives: own values stay and the tip is shown.
                UnityEngine.Object.DestroyImmediate(client.gameObject);
                // Only tips shown after this point count, since the list is shared with earlier
                // tests.
                int tipsAt = tips.Count;
                // On joining another lobby, the client drops the earlier host's values at once:
                // own settings are back before any snapshot or timeout.
                StartClientPeer(6);
                Assert.False(ArmoryHostSettings.UsingHostSettings);
                Assert.Equal(ownMagazine, revolver.MagazineSize);
                // Frames run in steps of 0.25 s until just past the grace period, so the timeout
                // fires and shows the tip.
                EngineHost.Run(ArmoryHostSettingsClient.NoSnapshotGraceSeconds + 0.5f, 0.25f);
                Assert.Contains(tips.Skip(tipsAt), t => t.StartsWith("BETTER ARMORY: The host's settings did not arrive"));
                Assert.Equal(ownGroundFire, Plugin.GroundFireEnabled.Value);
                UnityEngine.Object.DestroyImmediate(NetworkManager.Singleton.gameObject);
            }
            finally
            {
                // Removes any client peer still alive after a failed assertion.
                if (NetworkManager.Singleton != host && NetworkManager.Singleton != null)
                    UnityEngine.Object.DestroyImmediate(NetworkManager.Singleton.gameObject);
                // Puts the host back as NetworkManager.Singleton through its non-public setter,
                // undoing the switch the client peers made.
                typeof(NetworkManager).GetProperty("Singleton").GetSetMethod(true).Invoke(null, new object[] { host });
                EngineHost.Run(0.1f);
            }
            // Back on the host, own settings apply again and the revolver's magazine returns to
            // its own value.
            Assert.False(ArmoryHostSettings.UsingHostSettings);
            Assert.Equal(ownMagazine, revolver.MagazineSize);
        }

        [Fact]
        public void KeybindActionsExistTheReloadKeyReloadsAndAConflictingGrenadeKeyIsMovedAtStart()
        {
            ArmoryHost.EnsureStarted();
            ArmoryKeybinds keys = Plugin.Keybinds;
            Assert.Equal("<Keyboard>/r", keys.ReloadWeapon.bindings[0].effectivePath);
            Assert.Equal("<Mouse>/leftButton", keys.ChainsawRev.bindings[0].effectivePath);
            Assert.Equal("<Keyboard>/n", keys.SwitchThrowable.bindings[0].effectivePath);
            Assert.Equal("<Mouse>/rightButton", keys.PortalGrab.bindings[0].effectivePath);
            // B is the grenade key in this in-process host.
            Assert.Equal(Key.B, Plugin.GetGrenadeKey());

            // R dispatches the held weapon's reload.
            PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
            GameObject go = UnityEngine.Object.Instantiate(NativeWeaponRegistry.PrefabFor(WeaponCatalog.X18Id), player.transform.position + Vector3.forward, Quaternion.identity);
            go.GetComponent<NetworkObject>().Spawn();
            CyviMexBase weapon = go.GetComponent<CyviMexBase>();
            // The starting reserve is recorded so that the finally block can take back exactly
            // what this test added.
            int reserve = AmmoReserve.Get(weapon.Config.AmmoType);
            try
            {
                AmmoReserve.Add(weapon.Config.AmmoType, 10);
                GameSession.Grab(player, weapon);
                EngineHost.Run(1f);
                // With an empty magazine and 10 rounds in reserve, a reload has something to load.
                weapon.Magazine = 0;
                // Held for one frame only; IsReloading shows that the key press reached the held
                // weapon.
                Keyboard.current.Press(Key.R);
                EngineHost.Step(1f / 60f);
                Keyboard.current.Release(Key.R);
                Assert.True(weapon.IsReloading);
            }
            finally
            {
                // Released again in case an assertion failed while the key was down.
                Keyboard.current.Release(Key.R);
                player.DiscardHeldObject();
                UnityEngine.Object.Destroy(go);
                EngineHost.Run(0.1f);
                // Consumes only the rounds above the recorded starting count; Math.Max keeps the
                // amount from going negative if the reload used some.
                AmmoReserve.TryConsume(weapon.Config.AmmoType, Math.Max(0, AmmoReserve.Get(weapon.Config.AmmoType) - reserve));
            }

            // At start: a grenade key on the reload key moves off it to B, and the config says so.
            string folder = NewFolder();
            // The grenade key is set to r, the reload key's default, so the start must move it.
            File.WriteAllText(Path.Combine(folder, OwnCfg), "[Keybinds]\nGrenade Key = r\n");
            string log = RunStart(folder);
            Assert.Equal("b", ReadCfg(Path.Combine(folder, OwnCfg))["Keybinds::Grenade Key"]);
            Assert.Contains("Grenade keybind conflicted with another ability; reassigned to [b].", log);
        }

        // ---------------------------------------------------------------- rules

        [Fact]
        public void MigrationPrecedenceRenamedSectionThenOwnOldKeyThenPredecessorAndNeverOverAPresentKey()
        {
            ArmoryHost.EnsureStarted();
            string folder = NewFolder();
            string own = Path.Combine(folder, OwnCfg);
            File.WriteAllText(own,
                "[Ammo: Heavy Caliber Rounds]\nRounds Per Box = 11\n" +        // renamed section beats both below
                "[Ammo]\nRounds Per Heavy Caliber Box = 12\nRounds Per Shotgun Shells Box = 7\nRounds Per .357 Box = 5\n" +
                "Rounds Per Fuel Tank =\n" +                                  // empty: not carried
                "[Ammo: Small Caliber Rounds]\nRounds Per Box = 9\n" +         // present: kept
                "[Weapon: Flame Thrower]\nShop Price = lots\n");              // unparseable: the chain stops there
            File.WriteAllText(Path.Combine(folder, "com.zenririx.upgrades.cfg"),
                "[Ammo]\nRounds Per Heavy Caliber Box = 13\nRounds Per Shotgun Shells Box = 3\nRounds Per Fuel Tank = 77\n" +
                "Scrap Pool Rarity Grenade = 4\n[Weapon: Flame Thrower]\nShop Price = 99\n");
            // Paths.ConfigPath is static and shared by the host, so it is saved here and restored
            // in finally.
            string configPath = Paths.ConfigPath;
            try
            {
                Paths.ConfigPath = folder;
                // Reads the own and predecessor files from the temp folder as migration sources,
                // before any entry is bound.
                ArmoryConfigMigration.CaptureSources(own);
                // Saving is off while binding, so that Bind does not rewrite the old file before
                // the sources are compared.
                var config = new ConfigFile(own, false, null) { SaveOnConfigSet = false };
                var rifle = config.Bind("Ammo: Rifle Rounds", "Rounds Per Box", 10, "");
                var shells = config.Bind("Ammo: Shotgun Shells", "Rounds Per Box", 4, "");
                var small = config.Bind("Ammo: Small Caliber Rounds", "Rounds Per Box", 6, "");
                var fuel = config.Bind("Ammo: Fuel", "Rounds Per Box", 100, "");
                var grenades = config.Bind("Ammo: Grenades", "Interior Spawn Rarity", 10, "");
                var flamer = config.Bind("Weapon: Flamethrower", "Shop Price", 120, "");
                // Set back on so the test can see Apply restore the caller's setting after it
                // turns saving off.
                config.SaveOnConfigSet = true;
                string text = File.ReadAllText(own);

                // Three entries are carried: rifle 11 (the renamed section beats 12 and 13),
                // shells 7 (the own old key beats 3), and grenades 4 from the predecessor. Fuel
                // stays 100 because the own key is empty, small stays at its present 9, and the
                // flamethrower stays at 120 because "lots" stops the chain before the
                // predecessor's 99.
                Assert.Equal(3, ArmoryConfigMigration.Apply(config));
                // Nothing written while carrying (the caller saves once), and the caller's setting is back.
                Assert.Equal(text, File.ReadAllText(own));
                Assert.True(config.SaveOnConfigSet);
                Assert.Equal(11, rifle.Value);
                Assert.Equal(7, shells.Value);
                Assert.Equal(9, small.Value);
                Assert.Equal(100, fuel.Value);
                Assert.Equal(4, grenades.Value);
                Assert.Equal(120, flamer.Value);
            }
            finally
            {
                Paths.ConfigPath = configPath;
                // Re-captures from the real plug-in config so later users of the migration see the
                // host's own sources again.
                ArmoryConfigMigration.CaptureSources(Plugin.Instance.Config.ConfigFilePath);
            }
        }

        [Fact]
        public void RetiredKeysMatchWholeSectionsSectionPrefixesAndKeySuffixes()
        {
            // Per these cases, "Revolver Visual Pos" is retired while "Visual Pos" alone is not, a
            // whole old ammo section is retired while its replacement is not, and a null section
            // is never retired.
            Assert.True(ArmoryConfigMigration.IsRetired("Weapon: Pistol", "Damage Near"));
            Assert.True(ArmoryConfigMigration.IsRetired("Weapons", "Revolver Visual Pos"));
            Assert.False(ArmoryConfigMigration.IsRetired("Weapons", "Visual Pos"));
            Assert.False(ArmoryConfigMigration.IsRetired("Weapons", "Recoil Strength"));
            Assert.True(ArmoryConfigMigration.IsRetired("Ammo: Heavy Caliber Rounds", "Shop Price"));
            Assert.False(ArmoryConfigMigration.IsRetired("Ammo: Rifle Rounds", "Shop Price"));
            Assert.False(ArmoryConfigMigration.IsRetired(null, "Damage Near"));
        }

        [Fact]
        public void RetunesMoveOnlyOldDefaultsWaitForEveryEntryAndRunOnceStamped()
        {
            string folder = NewFolder();
            // Not saved on creation; the state is loaded from a file that does not exist yet, so
            // no stamp is set.
            var config = new ConfigFile(Path.Combine(folder, "retune.cfg"), false, null);
            var state = ArmoryConfigState.Load(Path.Combine(folder, StateTxt));
            var magazine = config.Bind("Weapon: Revolver", "Magazine Size", 6, "");
            var cadence = config.Bind("Weapon: Fire Axe", "Swing Cadence Seconds", 1.05f, "");
            var price = config.Bind("Weapon: Pistol", "Shop Price", 50, "");
            // Each entry is set away from its current default: the revolver to its old default of
            // 5, the axe to a value of the user's own, and the price to 95.
            magazine.Value = 5;
            cadence.Value = 1.3f;
            price.Value = 95;
            var due = new List<string>();

            // The old magazine default of 5 is moved to 6 and counted; the axe's 1.3 is not an old
            // default, so it is kept and not counted, yet its stamp is still due.
            Assert.Equal(1, ArmoryConfigMigration.RetuneRevolverMagazineDefault(config, state, due));
            Assert.Equal(0, ArmoryConfigMigration.RetuneFireAxeCadenceDefault(config, state, due));
            // The price retune waits until every listed weapon is bound: no change, no stamp.
            Assert.Equal(0, ArmoryConfigMigration.RetuneWeaponPriceDefaults(config, state, due));
            Assert.Equal(new[] { ArmoryConfigMigration.RevolverMagazineStampKey, ArmoryConfigMigration.FireAxeCadenceStampKey }, due);
            Assert.Equal(6, magazine.Value);
            Assert.Equal(1.3f, cadence.Value);
            Assert.Equal(95, price.Value);

            // Saves the config and then writes the due stamps; reloading the state from its file
            // shows the revolver stamp at 1.
            ArmoryConfigMigration.SaveThenStamp(config, state, true, due);
            Assert.Equal(1, ArmoryConfigState.Load(state.FilePath).Get(ArmoryConfigMigration.RevolverMagazineStampKey));
            // Once stamped, the retune no longer runs: a 5 set after the stamp stays 5, and
            // nothing becomes due.
            magazine.Value = 5;
            due.Clear();
            Assert.Equal(0, ArmoryConfigMigration.RetuneRevolverMagazineDefault(config, state, due));
            Assert.Equal(5, magazine.Value);
            Assert.Empty(due);
        }

        [Fact]
        public void SnapshotIsRejectedWhenDamagedAndOtherwiseClampedToThisBuildsRanges()
        {
            ArmoryHost.EnsureStarted();
            string problem;
            // Each damaged snapshot is rejected: an empty one, one over the size limit, a wrong
            // version byte, and a count written at offset 1 that exceeds the data.
            Assert.False(ArmoryHostSettings.TryApplySnapshot(Array.Empty<byte>(), out problem));
            Assert.False(ArmoryHostSettings.TryApplySnapshot(new byte[ArmoryHostSettings.MaxSnapshotBytes + 1], out problem));
            byte[] wrongVersion = EncodeSnapshot(("Ground Fire", "Enabled", "false"));
            wrongVersion[0] = 2;
            Assert.False(ArmoryHostSettings.TryApplySnapshot(wrongVersion, out problem));
            Assert.Equal("format version 2; this build reads 1", problem);
            byte[] overCount = EncodeSnapshot(("Ground Fire", "Enabled", "false"));
            BitConverter.GetBytes(overCount.Length + 1).CopyTo(overCount, 1);
            Assert.False(ArmoryHostSettings.TryApplySnapshot(overCount, out problem));
            byte[] truncated = EncodeSnapshot(("Ground Fire", "Enabled", "false"), ("Late Game Upgrades", "Hollow Point", "false"));
            // A snapshot cut short by 3 bytes fails partway through its last string.
            Assert.False(ArmoryHostSettings.TryApplySnapshot(truncated.Take(truncated.Length - 3).ToArray(), out problem));
            // No rejected snapshot changes anything: host settings are not in use, and ground fire
            // keeps its own value.
            Assert.False(ArmoryHostSettings.UsingHostSettings);
            Assert.True(Plugin.GroundFireEnabled.Value);

            try
            {
                // Of the seven entries, 500 is clamped to 100 and 0.1 to 0.25; NaN, "maybe" and
                // the lowercase pair are skipped; the two Hollow Point entries count as one key,
                // and the later "false" wins. That gives 3 keys applied and 3 skipped.
                byte[] snapshot = EncodeSnapshot(
                    ("Weapon: Flamethrower", "Player Damage", "500"),
                    ("Weapon: Flamethrower", "Player Damage Interval Seconds", "0.1"),
                    ("Weapon: Flamethrower", "Enemy Damage Per Second", "NaN"),
                    ("Ground Fire", "Enabled", "maybe"),
                    ("ground fire", "enabled", "false"),
                    ("Late Game Upgrades", "Hollow Point", "true"),
                    ("Late Game Upgrades", "Hollow Point", "false"));
                Assert.True(ArmoryHostSettings.TryApplySnapshot(snapshot, out problem), problem);
                Assert.Equal(3, ArmoryHostSettings.SnapshotKeyCount);
                Assert.Equal(3, ArmoryHostSettings.SnapshotSkippedCount);
                Assert.False(Plugin.LguHollowPoint.Value);
                // Ground fire stays on, which shows that the lowercase section and key did not
                // match the real entry.
                Assert.True(Plugin.GroundFireEnabled.Value);
                var sent = DecodeSnapshot(ArmoryHostSettings.Encode());
                Assert.Equal("100", sent["Weapon: Flamethrower::Player Damage"]);
                Assert.Equal("0.25", sent["Weapon: Flamethrower::Player Damage Interval Seconds"]);
            }
            finally
            {
                // Restores own settings even if an assertion fails, since the applied values would
                // otherwise leak into other tests.
                ArmoryHostSettings.UseOwnSettings();
            }
            Assert.True(Plugin.LguHollowPoint.Value);
        }

        // ---------------------------------------------------------------- host's part helpers

        // A second peer in this process, joined as a client; the host's session stays as it is.
        private static NetworkManager StartClientPeer(ulong clientId)
        {
            // A second NetworkManager in the same process, given its own client id before it
            // starts.
            NetworkManager client = new GameObject("ClientNetworkManager").AddComponent<NetworkManager>();
            client.SetClientId(clientId);
            client.StartClient();
            // One frame lets its connection and settings request go out before the caller checks
            // them.
            EngineHost.Step(1f / 60f);
            return client;
        }

        private static byte[] EncodeSnapshot(params (string Section, string Key, string Value)[] entries)
        {
            // The writer leaves the stream open, so ToArray after the writer is disposed sees
            // every flushed byte; strings are written by BinaryWriter as length-prefixed UTF-8.
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(ArmoryHostSettings.FormatVersion);
                writer.Write(entries.Length);
                foreach (var entry in entries)
                {
                    writer.Write(entry.Section);
                    writer.Write(entry.Key);
                    writer.Write(entry.Value);
                }
            }
            return stream.ToArray();
        }

        /// <summary>
        /// A 4-byte length in the machine's byte order, followed by the data.
        /// </summary>
        private static byte[] Framed(byte[] data) => BitConverter.GetBytes(data.Length).Concat(data).ToArray();

        private static Dictionary<string, string> DecodeSnapshot(byte[] bytes)
        {
            var reader = new BinaryReader(new MemoryStream(bytes), Encoding.UTF8);
            // When the first int32 equals the length of the remaining bytes, it is taken as the
            // frame prefix and skipped, so both framed answers and raw Encode output decode.
            if (bytes.Length >= 5 && BitConverter.ToInt32(bytes, 0) == bytes.Length - 4) reader.ReadInt32();
            Assert.Equal(ArmoryHostSettings.FormatVersion, reader.ReadByte());
            int count = reader.ReadInt32();
            var values = new Dictionary<string, string>();
            for (int i = 0; i < count; i++)
            {
                string section = reader.ReadString();
                string key = reader.ReadString();
                values[section + "::" + key] = reader.ReadString();
            }
            return values;
        }

        private static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "BetterArmory-config-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        // A start of the example program (the plug-ins beside the tests) on a prepared config folder, as a child
        // process.
        private static string RunStart(string folder) => ArmoryHost.RunExample(AppContext.BaseDirectory, folder);

        /// <summary>
        /// Lines before any section header are filed under an empty section name; when a key
        /// repeats, the later line wins; a line starting with '=' is ignored.
        /// </summary>
        private static Dictionary<string, string> ReadCfg(string path)
        {
            var values = new Dictionary<string, string>();
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[') { section = line.Trim('[', ']'); continue; }
                int equals = line.IndexOf('=');
                if (equals > 0) values[section + "::" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
            return values;
        }

        /// <summary>
        /// Keeps the latest "# Default value:" comment seen and returns it when the key's line is
        /// found in the wanted section; returns null if the key is never found.
        /// </summary>
        private static string DefaultOf(string path, string section, string key)
        {
            string current = null, lastDefault = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[")) current = line.Trim('[', ']');
                else if (line.StartsWith("# Default value: ")) lastDefault = line.Substring("# Default value: ".Length);
                else if (current == section && line.StartsWith(key + " =")) return lastDefault;
            }
            return null;
        }
    }
}
