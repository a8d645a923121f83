/*
 * The tests' patch server: an HttpMessageHandler that serves what it holds by the URL's last
 * segment (an object's sha256, manifest.json, manifest.json.sig) on any host, honours Range with
 * 206 and Content-Range, and keeps every request. Antes lets a test answer first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

// Updater.Http is one static client: the tests take turns with it.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DOM2Launcher
{
    internal sealed class Servidor : HttpMessageHandler
    {
        public readonly Dictionary<string, byte[]> Objetos = new Dictionary<string, byte[]>();
        public readonly ConcurrentQueue<HttpRequestMessage> Pedidos = new ConcurrentQueue<HttpRequestMessage>();
        public Func<HttpRequestMessage, HttpResponseMessage> Antes = _ => null;

        /// <summary>
        /// Serves these bytes as an object and gives its sha256.
        /// </summary>
        public string Guarda(byte[] dados)
        {
            var sha = Convert.ToHexStringLower(SHA256.HashData(dados));
            Objetos[sha] = dados;
            return sha;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
        {
            Pedidos.Enqueue(req);
            return Task.FromResult(Antes(req) ?? Responder(req));
        }

        public HttpResponseMessage Responder(HttpRequestMessage req)
        {
            if (!Objetos.TryGetValue(req.RequestUri.Segments[^1], out var dados))
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            var faixa = req.Headers.Range?.Ranges.Single();
            if (faixa == null) return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(dados) };
            long de = faixa.From.Value, ate = Math.Min(faixa.To ?? long.MaxValue, dados.Length - 1);
            var r = new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = new ByteArrayContent(dados, (int)de, (int)(ate - de + 1)) };
            r.Content.Headers.ContentRange = new ContentRangeHeaderValue(de, ate, dados.Length);
            return r;
        }

        /// <summary>
        /// A new server, made the client's handler.
        /// </summary>
        public static Servidor Novo()
        {
            var srv = new Servidor();
            Updater.Http = new HttpClient(srv);
            return srv;
        }

        /// <summary>
        /// A new empty folder.
        /// </summary>
        public static string Pasta()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dom2-testes", Guid.NewGuid().ToString("N"))).FullName;
        }
    }
}
