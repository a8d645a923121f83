/*
 * The launcher's fixed settings: where the patch server and the CDN are, and how the Baixador
 * splits its downloads. RequireSecure refuses any address that isn't https.
 */
using System;

namespace DOM2Launcher
{
    internal static class Config
    {
        // Base do servidor de patch: manifest.json, manifest.json.sig e os objetos em o/.
        public const string PatchUrl = "https://game-portal.example/patch/";
        // CDN na frente da origem; vazio desliga.
        public const string CdnUrl = "https://cdn.game-portal.example/patch/";
        public const int Conexoes = 8;
        public const long Bloco = 4L << 20;         // 4 MiB por pedido Range
        public const long BlocoMinimo = 8L << 20;   // até 8 MiB o arquivo baixa inteiro

        public static void RequireSecure(Uri url)
        {
            if (url.Scheme != Uri.UriSchemeHttps) throw new SecurityException("endereço sem https recusado: " + url);
        }
    }
}
