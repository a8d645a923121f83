/*
 * Runs the Updater on temp game folders against the in-memory Servidor. Most tests call ApplyAsync
 * with a manifest built here; the first goes through RunAsync with a signature from the wrong key.
 * They cover refusals, a full update and an idle second run, the launcher swap, a cache saved from
 * many threads, and StartGame.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DOM2Launcher
{
    public class UpdaterTests
    {
        private static byte[] B(string s) { return Encoding.UTF8.GetBytes(s); }

        /// <summary>
        /// Stores the bytes on the server and returns an entry whose size and hash match them, so
        /// downloading it succeeds.
        /// </summary>
        private static ManifestFile Arq(Servidor srv, string path, byte[] dados, bool keep = false)
        {
            return new ManifestFile { Path = path, Size = dados.Length, Sha256 = srv.Guarda(dados), Keep = keep };
        }

        private static Manifest Manifesto(params ManifestFile[] files)
        {
            return new Manifest { Format = 1, Product = "DOM2", Version = 7, Exe = "game.exe", Files = files };
        }

        // Os arquivos do jogo são achados como o launcher os acha.
        private static string Em(Updater u, string rel)
        {
            var p = PathGuard.Resolve(u.Root, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            return p;
        }

        private static Updater NovoUpdater() { return new Updater(Directory.CreateDirectory(Path.Combine(Servidor.Pasta(), "jogo")).FullName); }

        [Fact]
        public async Task RefusesAManifestWhoseSignatureDoesNotMatchAndAnyPlainHttpAddress()
        {
            var srv = Servidor.Novo();
            var u = NovoUpdater();
            var exe = B("exe");
            // A well-formed manifest signed with a P-256 key made right here, so ParseVerified
            // must refuse it before any file is fetched.
            var body = B("{\"format\":1,\"product\":\"DOM2\",\"version\":7,\"exe\":\"game.exe\",\"files\":[{\"path\":\"game.exe\",\"size\":3,\"sha256\":\""
                         + srv.Guarda(exe) + "\"}]}");
            srv.Objetos["manifest.json"] = body;
            using (var outraChave = ECDsa.Create(ECCurve.NamedCurves.nistP256))
                srv.Objetos["manifest.json.sig"] = B(Convert.ToBase64String(outraChave.SignData(body, HashAlgorithmName.SHA256)));

            await Assert.ThrowsAsync<SecurityException>(() => u.RunAsync(CancellationToken.None));
            Assert.False(File.Exists(Em(u, "game.exe")));
            Assert.Throws<SecurityException>(() => Config.RequireSecure(new Uri("http://game-portal.example/patch/")));
        }

        [Fact]
        public void TheCacheCanBeSavedFromSeveralThreadsAtOnce()
        {
            var path = Path.Combine(Servidor.Pasta(), ".dom2cache");
            var c = Cache.Load(path);
            c.Version = 7;
            // Fifty parallel Saves of one cache; none may throw, and the file left still loads
            // with version 7.
            Parallel.For(0, 50, _ => c.Save());
            Assert.Equal(7, Cache.Load(path).Version);
        }

        [Fact]
        public async Task UpdatesTheGameFolderAndASecondRunDownloadsNothing()
        {
            var srv = Servidor.Novo();
            var u = NovoUpdater();
            byte[] exe = B("exe v7"), dados = B("dados v7"), mapa = B("mapa novo"), opcoes = B("opções do jogador");
            // Beforehand game.exe is current, dados.pak is old, opcoes.ini holds the player's
            // settings and velho.pak is to go.
            File.WriteAllBytes(Em(u, "game.exe"), exe);
            File.WriteAllBytes(Em(u, "dados.pak"), B("dados v6"));
            File.WriteAllBytes(Em(u, "opcoes.ini"), opcoes);
            File.WriteAllBytes(Em(u, "velho.pak"), B("velho"));
            var antes = File.GetLastWriteTimeUtc(Em(u, "game.exe"));
            var m = Manifesto(Arq(srv, "game.exe", exe), Arq(srv, "dados.pak", dados), Arq(srv, "mapas/novo.map", mapa),
                              Arq(srv, "opcoes.ini", B("opções de fábrica"), keep: true));
            // opcoes.ini is in the delete list and also a keep file, so it must survive with the
            // player's bytes.
            m.Delete = new[] { "velho.pak", "opcoes.ini" };

            Assert.Equal(UpdateResult.Ready, await u.ApplyAsync(m, CancellationToken.None));
            Assert.Equal(dados, File.ReadAllBytes(Em(u, "dados.pak")));
            Assert.Equal(mapa, File.ReadAllBytes(Em(u, "mapas/novo.map")));
            Assert.Equal(opcoes, File.ReadAllBytes(Em(u, "opcoes.ini")));
            // game.exe already had the manifest's hash, so it was neither downloaded nor
            // rewritten.
            Assert.Equal(antes, File.GetLastWriteTimeUtc(Em(u, "game.exe")));
            Assert.False(File.Exists(Em(u, "velho.pak")));
            Assert.Equal(u.FilesTotal, u.FilesDone);
            // Only the two missing or different files count: "dados v7" is 8 bytes and "mapa novo"
            // 9, so 17.
            Assert.Equal(dados.Length + mapa.Length, u.BytesTotal);
            Assert.Equal(u.BytesTotal, u.BytesDone);

            var pedidos = srv.Pedidos.Count;
            Assert.Equal(UpdateResult.Ready, await u.ApplyAsync(m, CancellationToken.None));
            // The first run cached every file's hash, so the second finds all good and sends no
            // request.
            Assert.Equal(pedidos, srv.Pedidos.Count);
        }

        [Fact]
        public async Task ReplacesTheRunningLauncherWithTheManifestsOwn()
        {
            var srv = Servidor.Novo();
            var u = NovoUpdater();
            // The launcher file lives in the temp folder, so the swap leaves the test process's
            // own assembly alone.
            u.LauncherFile = Path.Combine(u.Root, "LauncherDOM2.exe");
            File.WriteAllBytes(u.LauncherFile, B("launcher v1"));
            var novo = B("launcher v2");
            var m = Manifesto(Arq(srv, "game.exe", B("exe")));
            m.Launcher = new ManifestBlob { Size = novo.Length, Sha256 = srv.Guarda(novo) };

            try { Assert.Equal(UpdateResult.LauncherUpdated, await u.ApplyAsync(m, CancellationToken.None)); }
            catch (Win32Exception) when (!OperatingSystem.IsWindows()) { }   // o novo .exe só roda no Windows
            Assert.Equal(novo, File.ReadAllBytes(u.LauncherFile));
            Assert.Equal(B("launcher v1"), File.ReadAllBytes(u.LauncherFile + ".old"));
            // Os arquivos do jogo ficam para o launcher novo.
            Assert.False(File.Exists(Em(u, "game.exe")));
        }

        [Fact]
        public async Task StartGameRunsTheManifestsExeInTheGameFolderOnlyAfterAnUpdate()
        {
            var srv = Servidor.Novo();
            var u = NovoUpdater();
            // No update has run yet, so there is no exe to start.
            Assert.Throws<InvalidOperationException>(() => u.StartGame());

            await u.ApplyAsync(Manifesto(Arq(srv, "game.exe", B("#!/bin/sh\ntouch jogou\n"))), CancellationToken.None);
            // Aqui roda script, não .exe: o arquivo baixado vira executável.
            File.SetUnixFileMode(Em(u, "game.exe"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
            u.StartGame();
            var marca = Path.Combine(u.Root, "jogou");
            // The script creates jogou in its working directory, the game folder; the loop waits
            // up to 100 × 50 ms, five seconds.
            for (int i = 0; i < 100 && !File.Exists(marca); i++) await Task.Delay(50);
            Assert.True(File.Exists(marca));
        }
    }
}
