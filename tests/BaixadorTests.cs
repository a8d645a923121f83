/*
 * Runs the Baixador against the in-memory Servidor, which each test makes anew as Updater.Http's
 * handler, writing into a new temp folder. The cases are a block download cut off and resumed from
 * its list of finished blocks, an origin that ignores Range, a CDN that is cold and then failing,
 * a body longer than the object, and bytes that don't match their hash.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DOM2Launcher
{
    public class BaixadorTests
    {
        private const string Origem = "https://origem.test/";
        private const string Cdn = "https://cdn.test/";
        /// <summary>
        /// 64 &lt;&lt; 10 is 65536 bytes, so a 4-block test file is 262144 bytes; each test passes
        /// it as both block size and whole-file threshold.
        /// </summary>
        private const long Bloco = 64 << 10;   // o menor bloco que o Baixador aceita

        private static byte[] Aleatorio(long n)
        {
            var b = new byte[n];
            Random.Shared.NextBytes(b);
            return b;
        }

        /// <summary>
        /// Start offset of the request's single Range; a request with no Range or several ranges
        /// would throw here, so the first test relies on every request it sees being a block
        /// request.
        /// </summary>
        private static long Inicio(HttpRequestMessage r) { return r.Headers.Range.Ranges.Single().From.Value; }

        [Fact]
        public async Task ABigFileGoesInBlocksAndResumesFromTheListAfterAnInterruption()
        {
            var srv = Servidor.Novo();
            var dados = Aleatorio(4 * Bloco);
            var sha = srv.Guarda(dados);
            var dest = Path.Combine(Servidor.Pasta(), "grande.pak");
            var cts = new CancellationTokenSource();
            // A conexão cai quando o último bloco é pedido.
            srv.Antes = r =>
            {
                // The request for block 3, at offset 196608, cancels the token and then fails; any
                // later request fails too, because the token stays cancelled.
                if (Inicio(r) == 3 * Bloco) cts.Cancel();
                cts.Token.ThrowIfCancellationRequested();
                return null;
            };
            var b = new Baixador(Origem, 1, Bloco, Bloco, null);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => b.BaixarAsync(sha, dados.Length, dest, cts.Token));
            // The list beside the unfinished file holds finished block indexes, one per line; the
            // last check divides offsets by Bloco to compare with them.
            var listados = File.ReadAllLines(dest + ".dom2part.blocos").Select(long.Parse).ToList();
            Assert.NotEmpty(listados);

            srv.Antes = _ => null;
            srv.Pedidos.Clear();
            long contado = 0;
            // Four connections now, and a counter that must still reach the full 262144 bytes, so
            // blocks already on disk count as well as those fetched now.
            b = new Baixador(Origem, 4, Bloco, Bloco, d => Interlocked.Add(ref contado, d));
            await b.BaixarAsync(sha, dados.Length, dest, CancellationToken.None);
            Assert.Equal(dados, File.ReadAllBytes(dest));
            Assert.Equal(dados.Length, contado);
            Assert.Equal(0, b.PedidosInteiro);
            Assert.Equal(4 - listados.Count, b.PedidosBloco);
            Assert.DoesNotContain(srv.Pedidos, r => listados.Contains(Inicio(r) / Bloco));
        }

        [Fact]
        public async Task AnOriginThatAnswers200ToARangeSendsTheFileWhole()
        {
            var srv = Servidor.Novo();
            var dados = Aleatorio(3 * Bloco);
            var sha = srv.Guarda(dados);
            // Ranged requests get a 200 carrying the whole file; unranged ones fall through to
            // Responder, which also answers 200.
            srv.Antes = r => r.Headers.Range == null ? null : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(dados) };
            var dest = Path.Combine(Servidor.Pasta(), "grande.pak");
            long contado = 0;
            var b = new Baixador(Origem, 4, Bloco, Bloco, d => Interlocked.Add(ref contado, d));

            await b.BaixarAsync(sha, dados.Length, dest, CancellationToken.None);
            Assert.Equal(dados, File.ReadAllBytes(dest));
            Assert.Equal(dados.Length, contado);
            Assert.True(b.ServidorSemRange);
            Assert.Equal(1, b.PedidosInteiro);
        }

        [Fact]
        public async Task TheOriginServesWhatTheCdnLacksAndThreeFailuresInARowTurnTheCdnOff()
        {
            var srv = Servidor.Novo();
            var pasta = Servidor.Pasta();
            // While fria is true the CDN answers from the same store but marks it CDN-Cache: MISS;
            // afterwards it answers 503. Origin requests go straight to Responder.
            bool fria = true;
            srv.Antes = r =>
            {
                if (r.RequestUri.Host != "cdn.test") return null;
                if (!fria) return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
                var resp = srv.Responder(r);
                resp.Headers.Add("CDN-Cache", "MISS");
                return resp;
            };
            var b = new Baixador(Origem, Cdn, 4, Bloco, Bloco, null);
            Func<long, Task> tres = async tamanho =>
            {
                var objetos = Enumerable.Range(0, 3).Select(_ => Aleatorio(tamanho)).ToList();
                var nomes = objetos.Select(o => Path.Combine(pasta, Guid.NewGuid() + ".pak")).ToList();
                await Task.WhenAll(objetos.Select((o, i) => b.BaixarAsync(srv.Guarda(o), o.Length, nomes[i], CancellationToken.None)));
                for (int i = 0; i < 3; i++) Assert.Equal(objetos[i], File.ReadAllBytes(nomes[i]));
            };

            // CDN fria não conta como falha
            await tres(2 * Bloco);
            Assert.False(b.CdnDesligada);
            fria = false;
            // Three 100-byte files while the CDN answers 503: three failures in a row turn it off,
            // and each file still arrives from the origin.
            await tres(100);
            Assert.True(b.CdnDesligada);
            Assert.Equal(0, b.ArquivosCdn);
            // Six from the origin: the three the cold CDN lacked and the three after it failed.
            Assert.Equal(6, b.ArquivosOrigem);

            var pedidosCdn = b.PedidosCdn;
            var ultimo = Aleatorio(100);
            await b.BaixarAsync(srv.Guarda(ultimo), ultimo.Length, Path.Combine(pasta, "ultimo.pak"), CancellationToken.None);
            // Once off, the CDN gets no further request.
            Assert.Equal(pedidosCdn, b.PedidosCdn);
        }

        [Fact]
        public async Task ABodyLongerThanTheObjectIsTakenBackFromTheProgress()
        {
            var srv = Servidor.Novo();
            var dados = Aleatorio(100);
            var sha = srv.Guarda(dados);
            // Only the CDN misbehaves, answering 200 with the 100-byte object twice, 200 bytes in
            // all.
            srv.Antes = r => r.RequestUri.Host != "cdn.test" ? null
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(dados.Concat(dados).ToArray()) };
            var dest = Path.Combine(Servidor.Pasta(), "pequeno.pak");
            long contado = 0;
            var b = new Baixador(Origem, Cdn, 4, Bloco, Bloco, d => Interlocked.Add(ref contado, d));

            await b.BaixarAsync(sha, dados.Length, dest, CancellationToken.None);
            Assert.Equal(dados, File.ReadAllBytes(dest));
            Assert.Equal(dados.Length, contado);
        }

        [Fact]
        public async Task ACorruptedObjectFailsAndLeavesNothingAtItsDestination()
        {
            var srv = Servidor.Novo();
            var sha = srv.Guarda(Aleatorio(2 * Bloco));
            // New bytes under the same hash, so nothing downloaded can match it.
            srv.Objetos[sha] = Aleatorio(2 * Bloco);
            var dest = Path.Combine(Servidor.Pasta(), "grande.pak");
            var b = new Baixador(Origem, 4, Bloco, Bloco, null);

            await Assert.ThrowsAsync<IOException>(() => b.BaixarAsync(sha, 2 * Bloco, dest, CancellationToken.None));
            Assert.False(File.Exists(dest));
        }
    }
}
