/*
 * Brings the game folder up to date. RunAsync fetches the manifest and its signature from the
 * patch server and passes the bytes to Manifest.ParseVerified; ApplyAsync then replaces the
 * launcher when the manifest carries a different one, checks every file (keep files that exist
 * are left alone, the Cache spares rehashing), downloads what is missing or different with one
 * Baixador, removes the delete list and saves the cache. Phase and the counters are what the
 * window shows, and StartGame runs the manifest's exe once an update has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DOM2Launcher
{
    internal sealed class Updater
    {
        // Um cliente só para o manifesto e todos os objetos.
        public static HttpClient Http = new HttpClient();

        public static Uri SecureUri(string url)
        {
            var u = new Uri(url);
            Config.RequireSecure(u);
            return u;
        }

        /// <summary>
        /// The game folder: the folder the launcher runs from.
        /// </summary>
        public readonly string Root;
        /// <summary>
        /// The running launcher's file, which a new launcher from the manifest replaces.
        /// </summary>
        public string LauncherFile = Assembly.GetEntryAssembly().Location;

        public string Phase = "";
        public long BytesDone, BytesTotal;
        public int FilesDone, FilesTotal;
        /// <summary>
        /// The game's exe from the last successful update; null before one.
        /// </summary>
        private string _exe;

        public Updater() : this(AppDomain.CurrentDomain.BaseDirectory) { }

        public Updater(string root) { Root = root; }

        public async Task<UpdateResult> RunAsync(CancellationToken ct)
        {
            Phase = "Procurando atualizações...";
            // Os bytes vão para a verificação exatamente como chegaram.
            var body = await BaixarBytesAsync("manifest.json", ct).ConfigureAwait(false);
            var sig = Encoding.ASCII.GetString(await BaixarBytesAsync("manifest.json.sig", ct).ConfigureAwait(false));
            return await ApplyAsync(Manifest.ParseVerified(body, sig), ct).ConfigureAwait(false);
        }

        private static async Task<byte[]> BaixarBytesAsync(string nome, CancellationToken ct)
        {
            using (var resp = await Http.GetAsync(SecureUri(Config.PatchUrl + nome), ct).ConfigureAwait(false))
            {
                resp.EnsureSuccessStatusCode();
                return await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The update behind the signature, on a manifest that has already passed it.
        /// </summary>
        internal async Task<UpdateResult> ApplyAsync(Manifest m, CancellationToken ct)
        {
            _exe = null;
            BytesDone = BytesTotal = 0;
            FilesDone = FilesTotal = 0;
            var baixador = new Baixador(Config.PatchUrl, Config.CdnUrl, Config.Conexoes, Config.Bloco, Config.BlocoMinimo,
                                        d => Interlocked.Add(ref BytesDone, d));

            // O launcher de uma troca anterior ficou de lado: já pode sair.
            var velho = LauncherFile + ".old";
            try { if (File.Exists(velho)) File.Delete(velho); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }

            if (m.Launcher != null && Hash.Sha256File(LauncherFile) != m.Launcher.Sha256)
            {
                Phase = "Baixando o novo launcher...";
                BytesTotal = m.Launcher.Size;
                var novo = LauncherFile + ".new";
                await baixador.BaixarAsync(m.Launcher.Sha256, m.Launcher.Size, novo, ct).ConfigureAwait(false);
                // O Windows deixa renomear o exe em execução, mas não sobrescrevê-lo.
                if (File.Exists(velho)) File.Delete(velho);
                File.Move(LauncherFile, velho);
                File.Move(novo, LauncherFile);
                Log.Write("launcher atualizado; reiniciando");
                Process.Start(new ProcessStartInfo(LauncherFile) { WorkingDirectory = Root });
                return UpdateResult.LauncherUpdated;
            }

            Phase = "Verificando arquivos...";
            var cache = Cache.Load(Path.Combine(Root, ".dom2cache"));
            var faltam = new List<ManifestFile>();
            FilesTotal = m.Files.Length;
            // Com total de bytes a tela mostra a contagem de arquivos desta etapa.
            BytesTotal = m.Files.Sum(f => f.Size);
            foreach (var f in m.Files)
            {
                ct.ThrowIfCancellationRequested();
                var fi = new FileInfo(PathGuard.Resolve(Root, f.Path));
                // Arquivo do jogador (keep) que já existe nunca é conferido nem sobrescrito.
                bool bom = fi.Exists && (f.Keep || cache.Matches(f.Path, fi, f.Sha256));
                if (!bom && fi.Exists && Hash.Sha256File(fi.FullName) == f.Sha256)
                {
                    cache.Set(f.Path, fi, f.Sha256);
                    bom = true;
                }
                if (!bom) faltam.Add(f);
                FilesDone++;
            }

            BytesTotal = faltam.Sum(f => f.Size);
            Phase = "Baixando arquivos...";
            // Todos começam juntos: o semáforo do Baixador limita as conexões.
            var tarefas = faltam.Select(async f =>
            {
                var dest = PathGuard.Resolve(Root, f.Path);
                await baixador.BaixarAsync(f.Sha256, f.Size, dest, ct).ConfigureAwait(false);
                cache.Set(f.Path, new FileInfo(dest), f.Sha256);
            }).ToList();
            try
            {
                await Task.WhenAll(tarefas).ConfigureAwait(false);
            }
            catch (Exception)
            {
                throw Baixador.ErroReal(tarefas, ct);
            }
            Log.Write(string.Format("download: {0} arquivos; pedidos: {1} blocos, {2} inteiros, {3} pela CDN; arquivos: {4} da CDN, {5} da origem; servidor sem Range: {6}; CDN desligada: {7}",
                faltam.Count, baixador.PedidosBloco, baixador.PedidosInteiro, baixador.PedidosCdn,
                baixador.ArquivosCdn, baixador.ArquivosOrigem, baixador.ServidorSemRange, baixador.CdnDesligada));

            Phase = "Removendo arquivos antigos...";
            foreach (var d in m.Delete ?? new string[0])
            {
                if (m.Files.Any(f => f.Keep && string.Equals(f.Path, d, StringComparison.OrdinalIgnoreCase))) continue;
                var full = PathGuard.Resolve(Root, d);
                if (File.Exists(full)) File.Delete(full);
                cache.Remove(d);
            }

            cache.Version = m.Version;
            cache.Save();
            _exe = m.Exe;
            Phase = "Tudo atualizado.";
            return UpdateResult.Ready;
        }

        public void StartGame()
        {
            if (_exe == null) throw new InvalidOperationException("O jogo ainda não foi atualizado.");
            Process.Start(new ProcessStartInfo(PathGuard.Resolve(Root, _exe)) { WorkingDirectory = Root });
        }
    }
}
