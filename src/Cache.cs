/*
 * Remembers, for each relative file name (ignoring case), the length, UTC last-write ticks and
 * SHA-256 recorded when the file was last checked. Matches is true only when all three still
 * agree, which lets a caller skip rehashing. Load reads a tab-separated text file headed by "v"
 * plus Version, Save writes the same format through a temporary file, and a lock on _map allows
 * concurrent callers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DOM2Launcher
{
    // Lembrança de quais arquivos do jogo já foram conferidos pelo hash.
    internal sealed class Cache
    {
        private readonly string _path;
        /// <summary>
        /// Read from and written to the header line; Cache itself never interprets it.
        /// </summary>
        public int Version;

        // nome   tamanho   ticks do mtime   sha256
        private readonly Dictionary<string, Tuple<long, long, string>> _map =
            new Dictionary<string, Tuple<long, long, string>>(StringComparer.OrdinalIgnoreCase);

        private Cache(string path) { _path = path; }

        /// <summary>
        /// A missing or headerless file gives an empty cache. Any parse error discards the whole
        /// file and returns an empty cache with Version 0 instead of throwing. Lines without
        /// exactly four fields are skipped, and a repeated name keeps its last line.
        /// </summary>
        public static Cache Load(string path)
        {
            var c = new Cache(path);
            try
            {
                if (!File.Exists(path)) return c;
                var lines = File.ReadAllLines(path, Encoding.UTF8);
                if (lines.Length == 0 || !lines[0].StartsWith("v")) return c;
                c.Version = int.Parse(lines[0].Substring(1));
                foreach (var l in lines.Skip(1))
                {
                    var p = l.Split('\t');
                    if (p.Length != 4) continue;
                    c._map[p[0]] = Tuple.Create(long.Parse(p[1]), long.Parse(p[2]), p[3]);
                }
            }
            catch (Exception) { return new Cache(path); }
            return c;
        }

        public bool Matches(string rel, FileInfo fi, string sha)
        {
            lock (_map)
            {
                Tuple<long, long, string> e;
                // Uses fi as given, without refreshing it, so the caller must pass current file
                // information.
                return _map.TryGetValue(rel, out e) && e.Item1 == fi.Length && e.Item2 == fi.LastWriteTimeUtc.Ticks && e.Item3 == sha;
            }
        }

        public void Set(string rel, FileInfo fi, string sha)
        {
            // Refresh makes the stored values describe the file as it is now, not as it was when
            // fi was created.
            fi.Refresh();
            lock (_map)
                _map[rel] = Tuple.Create(fi.Length, fi.LastWriteTimeUtc.Ticks, sha);
        }

        public void Remove(string rel) { lock (_map) _map.Remove(rel); }

        public void Save()
        {
            var sb = new StringBuilder();
            sb.Append('v').Append(Version).Append('\n');
            lock (_map)
            {
                foreach (var kv in _map)
                    sb.Append(kv.Key).Append('\t').Append(kv.Value.Item1).Append('\t')
                      .Append(kv.Value.Item2).Append('\t').Append(kv.Value.Item3).Append('\n');
                var tmp = _path + ".tmp";
                // The full content goes to the .tmp file first, so a failed write leaves the previous
                // cache file untouched; UTF-8 is written without a BOM. The lock keeps two saves off
                // the one .tmp file.
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                if (File.Exists(_path)) File.Delete(_path);
                File.Move(tmp, _path);
            }
        }
    }
}
