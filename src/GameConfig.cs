/*
 * The game's config.cfg in the game folder: one KEY=VALUE a line. Load keeps every line as read,
 * Set changes a key's line in place or adds it at the end, and Save writes all lines back in the
 * same order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DOM2Launcher
{
    internal sealed class GameConfig
    {
        private readonly string _path;
        private readonly List<string> _linhas;

        private GameConfig(string path, List<string> linhas) { _path = path; _linhas = linhas; }

        /// <summary>
        /// Null when the game hasn't written its config.cfg yet.
        /// </summary>
        public static GameConfig Load(string root)
        {
            var path = PathGuard.Resolve(root, "config.cfg");
            if (!File.Exists(path)) return null;
            return new GameConfig(path, File.ReadAllLines(path, Encoding.Default).ToList());
        }

        private int Indice(string key)
        {
            return _linhas.FindIndex(l =>
            {
                int eq = l.IndexOf('=');
                return eq > 0 && string.Equals(l.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase);
            });
        }

        public int GetInt(string key, int padrao)
        {
            int i = Indice(key), v;
            return i >= 0 && int.TryParse(_linhas[i].Substring(_linhas[i].IndexOf('=') + 1).Trim(), out v) ? v : padrao;
        }

        public void Set(string key, int value)
        {
            int i = Indice(key);
            if (i >= 0) _linhas[i] = key + "=" + value;
            else _linhas.Add(key + "=" + value);
        }

        public void Save() { File.WriteAllLines(_path, _linhas, Encoding.Default); }
    }
}
