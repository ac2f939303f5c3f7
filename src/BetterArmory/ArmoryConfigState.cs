using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BetterArmory
{
    /// <summary>
    /// Bookkeeping for one-time setting updates, kept in its own small file beside the real config:
    /// an ordinary Key = integer text file with a # header, holding no settings.
    /// <para>
    /// Every value is written when first recorded. Keys this build does not write are kept and
    /// written back as they were read. An unreadable file is reported and never written over from
    /// this session.
    /// </para>
    /// </summary>
    internal sealed class ArmoryConfigState
    {
        internal const string StateFileName = "BetterArmory.state.txt";

        private const string Header =
            "# Better Armory bookkeeping: records which one-time setting updates have already run on\r\n"
            + "# this profile so they never run again. These are not settings.\r\n";

        private readonly string _path;
        private readonly List<KeyValuePair<string, string>> _lines = new List<KeyValuePair<string, string>>();

        private ArmoryConfigState(string path)
        {
            _path = path;
        }

        internal string FilePath => _path;

        /// <summary>
        /// The file existed but could not be read. Nothing is recorded or written for the rest
        /// of the session.
        /// </summary>
        internal bool LoadFailed { get; private set; }

        internal static ArmoryConfigState Load(string path)
        {
            var state = new ArmoryConfigState(path);
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    return state;

                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#') continue;

                    int divider = line.IndexOf('=');
                    // Skips lines with no '=' and lines that start with '=', so every stored key
                    // has at least one character before the divider.
                    if (divider <= 0) continue;

                    string key = line.Substring(0, divider).Trim();
                    if (key.Length == 0) continue;

                    // A key that repeats, in any letter case, keeps the spelling it first had and
                    // takes the later value, so the next save writes it once.
                    state.Put(key, line.Substring(divider + 1).Trim());
                }
            }
            catch (Exception exception)
            {
                // Drops anything read before the failure. Set and SetAll refuse while LoadFailed
                // holds, so a partly read file is never written back short.
                state._lines.Clear();
                state.LoadFailed = true;
                if (MelvoDex.LogGate.Once("BetterArmory.ConfigState.load:" + path, MelvoDex.LogScope.Session))
                {
                    Plugin.Log?.LogError("[BetterArmory.ConfigState] Could not read " + path + ": " +
                        exception.GetType().Name + ": " + exception.Message +
                        "; the one-time setting updates (config migrations) are skipped this session and " +
                        "the file is left as it is; check that the file is readable and not held open by " +
                        "another program.");
                    Plugin.Log?.LogDebug(exception.ToString());
                }
            }
            return state;
        }

        /// <summary>The recorded value; false when never recorded or not an integer.</summary>
        internal bool TryGet(string key, out int value)
        {
            int at = IndexOf(key);
            // A value that is not an integer reads as unrecorded here, but it is kept and written
            // back unchanged.
            if (at >= 0 && int.TryParse(_lines[at].Value, out value))
                return true;

            value = 0;
            return false;
        }

        /// <summary>The recorded value, 0 when never recorded.</summary>
        internal int Get(string key)
        {
            return TryGet(key, out int value) ? value : 0;
        }

        /// <summary>
        /// Records a value and writes the file at once when that changed anything. False when the
        /// key is unusable, the file could not be read, or the write failed.
        /// </summary>
        internal bool Set(string key, int value)
        {
            if (LoadFailed || string.IsNullOrWhiteSpace(key)) return false;
            // An unchanged value returns true without touching the disk. Only a real change costs
            // a write.
            return !Store(key, value) || Save();
        }

        /// <summary>
        /// Records several values with ONE write of the file. False when the file could not be
        /// read, a key was unusable or the write failed.
        /// </summary>
        internal bool SetAll(System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, int>> values)
        {
            if (LoadFailed || values == null) return false;

            bool changed = false;
            bool usable = true;
            foreach (var entry in values)
            {
                if (string.IsNullOrWhiteSpace(entry.Key))
                {
                    usable = false;
                    continue;
                }
                changed |= Store(entry.Key, entry.Value);
            }
            // The save runs before the blank-key check, so the usable keys are still written even
            // when the call then reports false.
            return (!changed || Save()) && usable;
        }

        /// <summary>true when the in-memory set changed, so the file is now out of date.</summary>
        private bool Store(string key, int value)
        {
            // A value stored as non-integer text differs from every integer, so recording the key
            // replaces it.
            if (TryGet(key, out int current) && current == value)
                return false;

            Put(key.Trim(), value.ToString(CultureInfo.InvariantCulture));
            return true;
        }

        private void Put(string key, string value)
        {
            int at = IndexOf(key);
            if (at >= 0)
                _lines[at] = new KeyValuePair<string, string>(_lines[at].Key, value);
            else
                _lines.Add(new KeyValuePair<string, string>(key, value));
        }

        private int IndexOf(string key)
        {
            if (key == null) return -1;
            string name = key.Trim();
            for (int i = 0; i < _lines.Count; i++)
            {
                if (string.Equals(_lines[i].Key, name, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Rewrites the whole file through a temporary one, so what then stands on disk is one
        /// complete write. False when the write did not stick, in which case the temporary file
        /// is removed.
        /// </summary>
        private bool Save()
        {
            if (string.IsNullOrWhiteSpace(_path)) return false;

            // The temporary file sits beside the target, so the replace or move stays on the same
            // volume.
            string temporary = _path + ".tmp";
            try
            {
                var contents = new StringBuilder(Header);
                foreach (var line in _lines)
                    contents.Append(line.Key).Append(" = ").Append(line.Value).Append("\r\n");

                string folder = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(folder))
                    Directory.CreateDirectory(folder);

                File.WriteAllText(temporary, contents.ToString());

                // File.Replace needs the target to exist and File.Move fails when it does, hence
                // the two paths. A null backup name keeps no backup copy.
                if (File.Exists(_path))
                    File.Replace(temporary, _path, null);
                else
                    File.Move(temporary, _path);

                return true;
            }
            catch (Exception)
            {
                // Cleanup is best effort. The values already stored in memory stay changed even
                // though the file was not updated.
                try
                {
                    if (File.Exists(temporary)) File.Delete(temporary);
                }
                catch (Exception) { }
                return false;
            }
        }
    }
}
