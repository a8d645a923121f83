/*
 * Downloads one content-addressed object to dest. When a CDN base is set, BaixarAsync tries it
 * first and falls back to the origin. BaixarDeAsync then picks one of two paths. The first is a
 * single-connection download that resumes a .dom2part file with an open-ended Range. The second is
 * a block download where each block is a bounded Range request, written at its own offset into a
 * pre-sized .dom2part and recorded in an append-only .dom2part.blocos list. One semaphore caps
 * open requests for every file and block, and progress is reported as signed byte deltas so
 * abandoned work can be subtracted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DOM2Launcher
{
    // Downloader paralelo por blocos (HTTP Range) para arquivos grandes.
    // Um arquivo grande numa única conexão TCP fica limitado à velocidade
    // dessa conexão. Aqui são N conexões, cada uma com o seu bloco. Se o
    // arquivo for pequeno ou o servidor não responder a Range, tudo volta a
    // ser uma conexão só. Com CDN configurada, ela é tentada primeiro e a
    // origem fica como reserva.
    internal sealed class Baixador
    {
        // Arquivos seguidos que falharam na CDN até ela ser desligada para o
        // resto da sessão: os arquivos que ainda estão por vir saem da origem.
        private const int FalhasCdnParaDesligar = 3;

        /// <summary>
        /// UrlObjeto appends "o/" straight after this value, so it has to end with a separator.
        /// </summary>
        private readonly string _patchUrl;
        private readonly string _cdnUrl;      // null: sem CDN, tudo pela origem
        /// <summary>
        /// Never below 64 KiB, because the constructor raises smaller values to that.
        /// </summary>
        private readonly long _bloco;
        /// <summary>
        /// Never below _bloco, so any file sent down the block path spans at least two blocks.
        /// </summary>
        private readonly long _blocoMinimo;    // até isso um arquivo baixa inteiro
        /// <summary>
        /// Shared by whole-file downloads and every block of every file, so it bounds the total
        /// number of open HTTP requests for this instance.
        /// </summary>
        private readonly SemaphoreSlim _conexoes;
        /// <summary>
        /// Receives signed deltas: positive for bytes written, negative to take back bytes of work
        /// that failed or is being redone.
        /// </summary>
        private readonly Action<long> _progresso;

        /// <summary>
        /// Set only by BaixarEmBlocosAsync and never cleared; it affects only the origin, because
        /// the CDN path still tries blocks.
        /// </summary>
        private volatile bool _semRange;      // origem respondeu 200 a um Range: dali em diante, da origem tudo vem inteiro
        /// <summary>
        /// Flipped once the consecutive-failure count reaches FalhasCdnParaDesligar, and never
        /// cleared for the life of this instance.
        /// </summary>
        private volatile bool _cdnDesligada;
        /// <summary>
        /// Updated with Interlocked because several files may run at once; any CDN success resets
        /// it, so only an unbroken run of failures counts.
        /// </summary>
        private int _falhasCdnSeguidas;

        // Quantos pedidos e arquivos saíram por cada caminho.
        public int PedidosBloco;
        public int PedidosInteiro;
        public int PedidosCdn;
        public int ArquivosCdn;
        public int ArquivosOrigem;

        public bool ServidorSemRange { get { return this._semRange; } }
        public bool CdnDesligada { get { return this._cdnDesligada; } }

        /// <summary>
        /// Overload without a CDN: every file goes straight to the origin.
        /// </summary>
        public Baixador(string patchUrl, int conexoes, long bloco, long blocoMinimo, Action<long> progresso)
            : this(patchUrl, null, conexoes, bloco, blocoMinimo, progresso)
        {
        }

        public Baixador(string patchUrl, string cdnUrl, int conexoes, long bloco, long blocoMinimo, Action<long> progresso)
        {
            this._patchUrl = patchUrl;
            // An empty CDN string is treated the same as null, meaning no CDN.
            this._cdnUrl = string.IsNullOrEmpty(cdnUrl) ? null : cdnUrl;
            // Example: a requested block of 1000 bytes becomes 65536.
            this._bloco = Math.Max(64 << 10, bloco);
            // Example: a 4 MiB block with blocoMinimo of 1 MiB gives 4 MiB, so nothing smaller
            // than one block is split.
            this._blocoMinimo = Math.Max(this._bloco, blocoMinimo);
            // At least one slot, since a zero-count semaphore would never admit a request.
            this._conexoes = new SemaphoreSlim(Math.Max(1, conexoes));
            // A null callback becomes a no-op so that every call site can invoke it without a
            // check.
            this._progresso = progresso ?? (_ => { });
        }

        private static string UrlObjeto(string baseUrl, string sha)
        {
            // Example: sha "ab12…" gives base + "o/ab/ab12…"; sha must have at least two
            // characters.
            return baseUrl + "o/" + sha.Substring(0, 2) + "/" + sha;
        }

        // A CDN ainda não tem o arquivo em cache: vai pela origem sem contar
        // como falha da CDN.
        private sealed class CdnFriaException : Exception
        {
            public CdnFriaException(string estado) : base("CDN ainda sem o arquivo (CDN-Cache " + estado + ")") { }
        }

        private sealed class SemRangeException : Exception
        {
            public SemRangeException() : base("o servidor não aceita Range") { }
        }

        /// <summary>
        /// The CDN is skipped entirely once disabled. When ct is cancelled, both exception filters
        /// are false, so cancellation propagates without falling back to the origin.
        /// </summary>
        public async Task BaixarAsync(string sha, long size, string dest, CancellationToken ct)
        {
            if (this._cdnUrl != null && !this._cdnDesligada)
            {
                try
                {
                    await BaixarDeAsync(this._cdnUrl, true, sha, size, dest, ct).ConfigureAwait(false);
                    // A success breaks the streak, so later failures start counting again from
                    // zero.
                    Interlocked.Exchange(ref this._falhasCdnSeguidas, 0);
                    Interlocked.Increment(ref this.ArquivosCdn);
                    return;
                }
                catch (CdnFriaException fria) when (!ct.IsCancellationRequested)
                {
                    // CDN fria não é falha dela: não entra na contagem
                    Log.Write(Path.GetFileName(dest) + ": " + fria.Message + "; baixando da origem");
                }
                catch (Exception e) when (!ct.IsCancellationRequested)
                {
                    // Example: three files failing in a row on the CDN disable it on the third
                    // failure, but a success between them resets the count.
                    var falhas = Interlocked.Increment(ref this._falhasCdnSeguidas);
                    Log.Write("CDN falhou em " + Path.GetFileName(dest) + " (" + e.GetType().Name + ": " + e.Message + "); baixando da origem");
                    if (falhas >= FalhasCdnParaDesligar && !this._cdnDesligada)
                    {
                        this._cdnDesligada = true;
                        Log.Write(string.Format(
                            "CDN desligada nesta sessão ({0} arquivos seguidos falharam): o resto vem da origem", falhas));
                    }
                }
            }

            // The origin is the last resort: its exceptions reach the caller unchanged.
            await BaixarDeAsync(this._patchUrl, false, sha, size, dest, ct).ConfigureAwait(false);
            Interlocked.Increment(ref this.ArquivosOrigem);
        }

        private Task BaixarDeAsync(string baseUrl, bool viaCdn, string sha, long size, string dest, CancellationToken ct)
        {
            // Example: with blocoMinimo at 8 MiB, an 8 MiB file goes whole and a file one byte
            // larger goes in blocks. On the CDN, blocks are tried even after the origin ignored a
            // Range.
            if (size > this._blocoMinimo && (viaCdn || !this._semRange))
                return BaixarEmBlocosAsync(baseUrl, viaCdn, sha, size, dest, ct);
            return BaixarInteiroComConexaoAsync(baseUrl, viaCdn, sha, size, dest, ct);
        }

        // Quando várias tarefas falham juntas, a primeira da lista pode ser a
        // que só observou o cancelamento dos irmãos (OperationCanceledException),
        // e aí o log achava que o download tinha sido cancelado quando era falha
        // de verdade. Prefere a falha que não seja cancelamento.
        public static Exception ErroReal(IEnumerable<Task> tarefas, CancellationToken ct)
        {
            // Scans the tasks in order and returns the first inner exception that is not a
            // cancellation. If every failure was a cancellation, it returns an
            // OperationCanceledException carrying ct. The caller throws the result.
            foreach (var t in tarefas)
            {
                if (t.IsFaulted && t.Exception != null)
                {
                    foreach (var ex in t.Exception.Flatten().InnerExceptions)
                    {
                        if (!(ex is OperationCanceledException)) return ex;
                    }
                }
            }
            return new OperationCanceledException(ct);
        }

        private async Task BaixarInteiroComConexaoAsync(string baseUrl, bool viaCdn, string sha, long size, string dest, CancellationToken ct)
        {
            // The slot is held for the whole call, including retry delays and hashing, so one
            // whole-file download occupies exactly one connection.
            await this._conexoes.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await BaixarInteiroAsync(baseUrl, viaCdn, sha, size, dest, ct).ConfigureAwait(false);
            }
            finally
            {
                this._conexoes.Release();
            }
        }

        // Um arquivo só, numa só conexão. Se já existe um .dom2part de antes
        // (conexão caiu no meio), continua de onde parou em vez de recomeçar
        // do zero.
        private async Task BaixarInteiroAsync(string baseUrl, bool viaCdn, string sha, long size, string dest, CancellationToken ct)
        {
            // The same partial name is used in block mode; the .blocos list beside it is what
            // marks a block-mode partial.
            var part = dest + ".dom2part";
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            var url = UrlObjeto(baseUrl, sha);
            // Pela CDN tenta menos: se falhar, ainda resta a origem
            var maxTentativas = viaCdn ? 2 : 4;

            // Um parcial deixado pelo download em blocos não serve aqui
            var lista = part + ".blocos";
            // A block-mode partial is pre-sized and has holes, so appending after its length would
            // splice garbage; both files are removed and the download starts over.
            if (File.Exists(lista))
            {
                if (File.Exists(part)) File.Delete(part);
                File.Delete(lista);
            }

            for (int tentativa = 1; ; tentativa++)
            {
                // Re-read from disk on every attempt, so a retry resumes from whatever the
                // previous attempt managed to write.
                var have = File.Exists(part) ? new FileInfo(part).Length : 0L;
                // A partial longer than the object cannot belong to it, so the download restarts
                // from zero.
                if (have > size)
                {
                    File.Delete(part);
                    have = 0;
                }

                // For an empty object, no request is sent (have < 0 is false); the empty file
                // alone satisfies the length and hash checks.
                if (size == 0) File.WriteAllBytes(part, new byte[0]);

                // Bytes already on disk are reported at the start of each attempt, and every
                // failing exit subtracts have, so a retry never counts them twice.
                this._progresso(have);
                try
                {
                    if (have < size)
                    {
                        var req = new HttpRequestMessage(HttpMethod.Get, Updater.SecureUri(url));
                        // Example: with 1000 bytes on disk the request asks for "bytes=1000-".
                        if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);
                        Interlocked.Increment(ref PedidosInteiro);
                        if (viaCdn) Interlocked.Increment(ref PedidosCdn);

                        using (var resp = await Updater.Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                        {
                            // 206 means the Range was honoured and the body continues the partial;
                            // 200 means the full body, and FileMode.Create truncates the partial.
                            var append = resp.StatusCode == HttpStatusCode.PartialContent;
                            if (!append && resp.StatusCode != HttpStatusCode.OK)
                                throw new IOException("servidor respondeu " + (int)resp.StatusCode);
                            // A 200 answer to a resume discards what was on disk, so its earlier
                            // progress is taken back before counting starts again.
                            if (!append && have > 0)
                            {
                                this._progresso(-have);
                                have = 0;
                            }

                            using (var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            using (var dst = new FileStream(part, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 64 << 10))
                            using (var idle = new CancellationTokenSource())
                            using (var juntar = CancellationTokenSource.CreateLinkedTokenSource(ct, idle.Token))
                            {
                                var buf = new byte[64 << 10];
                                while (true)
                                {
                                    // Re-armed before each read, so the 30-second limit applies to
                                    // silence between reads, not to the whole transfer; writes use
                                    // ct only.
                                    idle.CancelAfter(TimeSpan.FromSeconds(30));
                                    int n = await src.ReadAsync(buf, 0, buf.Length, juntar.Token).ConfigureAwait(false);
                                    if (n <= 0) break;
                                    // Stops a server that sends more than the expected size before
                                    // the excess is written or counted.
                                    if (have + n > size)
                                        throw new IOException("arquivo maior que o esperado");
                                    have += n;
                                    await dst.WriteAsync(buf, 0, n, ct).ConfigureAwait(false);
                                    this._progresso(n);
                                }
                            }
                        }
                    }

                    // Catches streams that end early. It also covers a partial left complete by an
                    // earlier attempt, which skips the request entirely.
                    if (new FileInfo(part).Length != size)
                        throw new IOException("download incompleto");
                    if (Hash.Sha256File(part) != sha)
                    {
                        // Deleting here makes the next attempt start from zero instead of resuming
                        // corrupt bytes.
                        File.Delete(part);
                        throw new IOException("arquivo chegou corrompido");
                    }

                    if (File.Exists(dest)) File.Delete(dest);
                    File.Move(part, dest);
                    return;
                }
                catch (Exception e) when (tentativa < maxTentativas && !(e is OperationCanceledException && ct.IsCancellationRequested))
                {
                    this._progresso(-have);
                    await Task.Delay(1500 * tentativa, ct).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Reached on the last attempt or on caller cancellation: progress is taken
                    // back and the error rethrown.
                    this._progresso(-have);
                    throw;
                }
            }
        }

        /// <summary>
        /// Each round rebuilds state from disk with PreparaGrande, so blocks finished in an earlier
        /// session are reused. The CDN gets one round so that corruption falls back to the origin
        /// quickly; the origin gets two.
        /// </summary>
        private async Task BaixarEmBlocosAsync(string baseUrl, bool viaCdn, string sha, long size, string dest, CancellationToken ct)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            var maxRodadas = viaCdn ? 1 : 2;

            for (int rodada = 1; ; rodada++)
            {
                var g = PreparaGrande(baseUrl, viaCdn, sha, size, dest);
                var faltam = g.Prontos.Count(p => !p);
                if (faltam > 0)
                    Log.Write(string.Format("blocos: {0} {1} bytes, {2} blocos, {3} a baixar (rodada {4}, {5})",
                        Path.GetFileName(dest), size, g.NBlocos, faltam, rodada, viaCdn ? "CDN" : "origem"));

                // Cada bloco tem as próprias tentativas. Se um deles esgota as
                // suas, cancela os irmãos: o arquivo já não sai nesta rodada.
                using (var irmaos = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    var tarefas = new List<Task>();
                    for (int b = 0; b < g.NBlocos; b++)
                    {
                        // Only missing blocks get tasks; with none missing, WhenAll completes at
                        // once and the file goes straight to the hash check.
                        if (!g.Prontos[b]) tarefas.Add(BlocoComTentativasAsync(g, b, irmaos));
                    }

                    try
                    {
                        await Task.WhenAll(tarefas).ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        // A origem respondeu 200 a um Range: o arquivo vai
                        // inteiro, numa conexão, e os próximos grandes também.
                        if (!viaCdn && tarefas.Any(t => t.IsFaulted && t.Exception.Flatten().InnerExceptions.Any(e => e is SemRangeException))
                            && !ct.IsCancellationRequested)
                        {
                            // The flag sends later large files from the origin down the whole-file
                            // path as well. Progress and both files are cleared first, because
                            // that path recounts from zero.
                            this._semRange = true;
                            Log.Write("servidor respondeu 200 a um Range: " + Path.GetFileName(dest) + " vai inteiro, numa conexão");
                            DescontaTudo(g);
                            TentaApagar(g.Part);
                            TentaApagar(g.Lista);
                            // The block tasks have already released their slots, so this takes its
                            // own.
                            await BaixarInteiroComConexaoAsync(baseUrl, false, sha, size, dest, ct).ConfigureAwait(false);
                            return;
                        }
                        // Every byte counted for this file is taken back, including blocks loaded
                        // from disk. A SemRangeException from the CDN is not handled above and
                        // reaches BaixarAsync as a CDN failure. A CdnFriaException chosen by
                        // ErroReal falls back without counting against the CDN.
                        DescontaTudo(g);
                        throw ErroReal(tarefas, ct);
                    }
                }

                // Stops before hashing if the caller cancelled after the blocks finished.
                ct.ThrowIfCancellationRequested();
                // A mismatch cannot point to a single block, so every block is discarded and the
                // next round downloads all of them again.
                if (Hash.Sha256File(g.Part) != sha)
                {
                    // arquivo chegou todo, mas errado: pega tudo de novo,
                    // e pela CDN desiste logo para a origem tentar
                    DescontaTudo(g);
                    TentaApagar(g.Part);
                    TentaApagar(g.Lista);
                    Log.Write(string.Format("blocos: {0} chegou corrompido (rodada {1})", Path.GetFileName(dest), rodada));
                    if (rodada >= maxRodadas)
                        throw new IOException("arquivo chegou corrompido");
                    continue;
                }

                if (File.Exists(dest)) File.Delete(dest);
                File.Move(g.Part, dest);
                // The list is removed only after the move, so an interruption beforehand leaves a
                // consistent partial and list pair.
                TentaApagar(g.Lista);
                return;
            }
        }

        // Tamanho do bloco b: o último pode ser menor que os outros.
        private long TamBloco(Grande g, int b)
        {
            // Example: with a 10 MiB file and 4 MiB blocks, block 2 starts at 8 MiB and has
            // min(10, 12) − 8 = 2 MiB.
            var inicio = b * this._bloco;
            return Math.Min(g.Size, inicio + this._bloco) - inicio;
        }

        // Conta bytes de bloco para a barra e guarda quanto foi contado deste
        // arquivo, para poder descontar tudo se ele falhar.
        private void Conta(Grande g, long n)
        {
            // Contados keeps a per-file total so that DescontaTudo can subtract exactly what this
            // file added.
            Interlocked.Add(ref g.Contados, n);
            this._progresso(n);
        }

        private void DescontaTudo(Grande g)
        {
            // Exchange zeroes the total, so a second call subtracts nothing.
            var desconto = Interlocked.Exchange(ref g.Contados, 0);
            this._progresso(-desconto);
        }

        private static void TentaApagar(string p)
        {
            // Cleanup is best effort: I/O and permission errors are ignored.
            try
            {
                if (File.Exists(p)) File.Delete(p);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// SemRangeException and CdnFriaException end the block at once; other errors are retried
        /// (CDN 2 attempts, origin 5, with waits of 1.5, 3, 4.5 and 6 s). The delay uses the
        /// sibling token, so one block giving up stops the others from waiting.
        /// </summary>
        private async Task BlocoComTentativasAsync(Grande g, int b, CancellationTokenSource irmaos)
        {
            var ct = irmaos.Token;
            var maxTentativas = g.ViaCdn ? 2 : 5;
            for (int tentativa = 1; ; tentativa++)
            {
                try
                {
                    await BaixarBlocoAsync(g, b, ct).ConfigureAwait(false);
                    return;
                }
                catch (Exception e) when (tentativa < maxTentativas && !(e is SemRangeException) && !(e is CdnFriaException) && !(e is OperationCanceledException && ct.IsCancellationRequested))
                {
                    Log.Write(string.Format("bloco {0} de {1} falhou ({2}); tentativa {3}", b, Path.GetFileName(g.Dest), e.Message, tentativa + 1));
                    await Task.Delay(1500 * tentativa, ct).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Cancelling a source that is already disposed is ignored.
                    try { irmaos.Cancel(); } catch (ObjectDisposedException) { }
                    throw;
                }
            }
        }

        private async Task BaixarBlocoAsync(Grande g, int b, CancellationToken ct)
        {
            // The range is inclusive at both ends. Example: with 4 MiB blocks, block 1 is
            // 4194304–8388607.
            var ini = b * this._bloco;
            var fim = ini + TamBloco(g, b) - 1;
            // Counts only this attempt's bytes, so a failure takes back exactly those.
            long contado = 0;
            // Waits on the sibling token, so blocks still queued stop once the file is abandoned.
            await this._conexoes.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                using (var idle = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    idle.CancelAfter(TimeSpan.FromSeconds(30));
                    var req = new HttpRequestMessage(HttpMethod.Get, Updater.SecureUri(g.Url));
                    req.Headers.Range = new RangeHeaderValue(ini, fim);

                    Interlocked.Increment(ref PedidosBloco);
                    if (g.ViaCdn) Interlocked.Increment(ref PedidosCdn);

                    using (var r = await Updater.Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, idle.Token).ConfigureAwait(false))
                    {
                        // 200 a um Range: o servidor ignorou o Range e mandaria
                        // o arquivo inteiro
                        if (r.StatusCode == HttpStatusCode.OK)
                            throw new SemRangeException();
                        if (r.StatusCode != HttpStatusCode.PartialContent)
                            throw new IOException("servidor respondeu " + (int)r.StatusCode + " ao bloco " + b);

                        // The Content-Range must match this block and the full object size
                        // exactly; anything else is treated as an error and retried.
                        var faixa = r.Content.Headers.ContentRange;
                        if (faixa == null || faixa.From != ini || faixa.To != fim || faixa.Length != g.Size)
                            throw new IOException("bloco " + b + " veio com a faixa errada (" + faixa + ")");
                        // Only a CDN-Cache value of HIT, in any case, passes. An absent header
                        // passes too, and the check runs before any byte is written.
                        if (g.ViaCdn && r.Headers.TryGetValues("CDN-Cache", out var cdnCache))
                        {
                            var estado = cdnCache.FirstOrDefault() ?? "";
                            if (!string.Equals(estado, "HIT", StringComparison.OrdinalIgnoreCase))
                                throw new CdnFriaException(estado);
                        }

                        using (var src = await r.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var dst = new FileStream(g.Part, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 64 << 10))
                        {
                            dst.Seek(ini, SeekOrigin.Begin);
                            var buf = new byte[64 << 10];
                            long falta = fim - ini + 1;
                            while (falta > 0)
                            {
                                idle.CancelAfter(TimeSpan.FromSeconds(30));
                                // Reads are capped at what remains, so a longer body can never
                                // overwrite the next block.
                                int n = await src.ReadAsync(buf, 0, (int)Math.Min(buf.Length, falta), idle.Token).ConfigureAwait(false);
                                if (n <= 0) break;
                                await dst.WriteAsync(buf, 0, n, ct).ConfigureAwait(false);
                                falta -= n;
                                contado += n;
                                Conta(g, n);
                            }

                            if (falta != 0) throw new IOException("bloco " + b + " veio incompleto");
                            // The data is forced to disk before the block is added to the list
                            // below, so the list never names a block whose bytes could still be
                            // lost.
                            dst.Flush(true);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // o que este bloco já escreveu será baixado de novo: não pode
                // ficar contado na barra
                Conta(g, -contado);
                throw;
            }
            finally
            {
                // The slot is released before the list update, which needs no connection.
                this._conexoes.Release();
            }

            // Serialises Prontos updates and list appends among the blocks of the same file.
            lock (g.Trava)
            {
                g.Prontos[b] = true;
                // Append + write-through: a lista só cresce, e o que está nela
                // tem que sobreviver a uma queda de luz depois desta linha
                using (var fs = new FileStream(g.Lista, FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    // One decimal index per line, the format PreparaGrande parses back.
                    var linha = System.Text.Encoding.ASCII.GetBytes(b + "\n");
                    fs.Write(linha, 0, linha.Length);
                    fs.Flush(true);
                }
            }
        }

        // Estado de um arquivo maior que o bloco: o .dom2part e a lista
        // .dom2part.blocos andam juntos e a lista é append-only
        private sealed class Grande
        {
            public string Sha;
            public string Dest;
            public string Part;
            public string Lista;
            public string Url;
            public bool ViaCdn;
            public long Size;
            public int NBlocos;
            /// <summary>
            /// One entry per block; true once the block's bytes are on disk and listed.
            /// </summary>
            public bool[] Prontos;
            public long Contados;   // bytes de bloco do arquivo no .dom2part
            /// <summary>
            /// Guards Prontos and appends to the list file.
            /// </summary>
            public readonly object Trava = new object();
        }

        // O que já está no disco vira blocos prontos: com o parcial já no
        // tamanho final, os blocos da lista; sem lista mas com bytes, os
        // blocos inteiros que cabem no começo do parcial.
        private Grande PreparaGrande(string baseUrl, bool viaCdn, string sha, long size, string dest)
        {
            // NBlocos is size / _bloco rounded up. Example: 10 MiB with 4 MiB blocks gives (10 + 4
            // − 1) / 4 = 3.
            var g = new Grande
            {
                Sha = sha,
                Size = size,
                Dest = dest,
                Part = dest + ".dom2part",
                Lista = dest + ".dom2part.blocos",
                Url = UrlObjeto(baseUrl, sha),
                ViaCdn = viaCdn,
                NBlocos = (int)((size + this._bloco - 1) / this._bloco),
            };
            g.Prontos = new bool[g.NBlocos];

            // Parcial maior que o tamanho esperado é de outro objeto:
            // descarta e baixa de novo.
            var tamParte = File.Exists(g.Part) ? new FileInfo(g.Part).Length : -1L;
            if (tamParte > size)
            {
                TentaApagar(g.Part);
                TentaApagar(g.Lista);
                tamParte = -1;
            }

            // The list is trusted only when the partial already has the final size that block mode
            // gives it.
            if (tamParte == size && File.Exists(g.Lista))
            {
                var linhas = File.ReadAllLines(g.Lista, System.Text.Encoding.ASCII);
                foreach (var l in linhas)
                {
                    int id;
                    if (int.TryParse(l.Trim(), out id) && id >= 0 && id < g.NBlocos)
                        g.Prontos[id] = true;
                }
            }
            else if (tamParte > 0 && !File.Exists(g.Lista))
            {
                // A partial without a list, such as one left by a whole-file download, is filled
                // from the start, so its leading full blocks are reused. Example: 9 MiB on disk
                // with 4 MiB blocks marks blocks 0 and 1.
                for (int b = 0; b < g.NBlocos; b++)
                {
                    if ((b + 1) * this._bloco <= tamParte) g.Prontos[b] = true;
                }
            }
            else
            {
                // In every other case the list is discarded and no block counts as ready.
                TentaApagar(g.Lista);
            }

            using (var fs = new FileStream(g.Part, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
            {
                // Pre-sizing lets blocks write at any offset and gives the next session's size
                // check the final length.
                if (fs.Length != size) fs.SetLength(size);
            }

            var sb = new StringBuilder();
            for (int b = 0; b < g.NBlocos; b++)
            {
                if (g.Prontos[b]) sb.Append(b).Append('\n');
            }
            // Rewriting the list from Prontos drops duplicate and invalid lines, and creates the
            // file even when it is empty.
            File.WriteAllText(g.Lista, sb.ToString(), System.Text.Encoding.ASCII);
            for (int b = 0; b < g.NBlocos; b++)
            {
                if (!g.Prontos[b]) continue;
                // Bytes already on disk are counted once here, so progress starts from them;
                // DescontaTudo also takes these back on failure.
                Conta(g, TamBloco(g, b));
            }
            return g;
        }
    }
}
