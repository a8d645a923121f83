/*
 * Runs GameConfig on a new temp folder: no config.cfg loads as null, then a written file is read,
 * changed with Set, saved and read back.
 */
using System.IO;
using Xunit;

namespace DOM2Launcher
{
    public class GameConfigTests
    {
        [Fact]
        public void ReadsChangesAndSavesConfigCfgKeepingTheOtherLines()
        {
            var root = Servidor.Pasta();
            Assert.Null(GameConfig.Load(root));

            var arquivo = PathGuard.Resolve(root, "config.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(arquivo));
            File.WriteAllLines(arquivo, new[] { "WIDTH=800", "SOUND=on", "HEIGHT=600" });
            var cfg = GameConfig.Load(root);
            Assert.Equal(800, cfg.GetInt("WIDTH", 1024));
            Assert.Equal(600, cfg.GetInt("HEIGHT", 768));
            Assert.Equal(32, cfg.GetInt("BPP", 32));
            // SOUND=on exists but isn't a number, so GetInt returns the default just as for the
            // missing BPP.
            Assert.Equal(5, cfg.GetInt("SOUND", 5));

            cfg.Set("WIDTH", 1920);
            cfg.Set("BPP", 16);
            cfg.Save();
            cfg = GameConfig.Load(root);
            Assert.Equal(1920, cfg.GetInt("WIDTH", 1024));
            Assert.Equal(16, cfg.GetInt("BPP", 32));
            // WIDTH was rewritten where it stood and the new BPP went to the end.
            Assert.Equal(new[] { "WIDTH=1920", "SOUND=on", "HEIGHT=600", "BPP=16" }, File.ReadAllLines(arquivo));
        }
    }
}
