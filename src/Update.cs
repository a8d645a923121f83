/*
 * Turns a downloaded manifest into a checked object. ParseVerified checks an ECDSA P-256 signature
 * over SHA-256 of the exact received bytes against a public key fixed in the code, and only then
 * deserializes the JSON. Validate refuses another product or format, an empty file list, a
 * malformed hash, or a game executable that isn't a bare .exe listed among the files. Every path
 * in files, delete and exe goes through PathGuard, which refuses absolute, empty, dotted or
 * over-long paths and any of the launcher's own names. Resolve also confirms that the combined
 * full path stays under the game root, and every refusal raises the local SecurityException.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace DOM2Launcher
{
    // ================================================================
    // MANIFESTO + ASSINATURA
    // ================================================================
    [DataContract]
    internal sealed class ManifestFile
    {
        /// <summary>
        /// Relative to the game root; either slash is accepted.
        /// </summary>
        [DataMember(Name = "path")] public string Path;
        [DataMember(Name = "size")] public long Size;
        /// <summary>
        /// Exactly 64 lowercase hex characters, enforced by Validate.
        /// </summary>
        [DataMember(Name = "sha256")] public string Sha256;
        [DataMember(Name = "keep")] public bool Keep;       // dado do jogador: nunca é sobrescrito nem removido
    }

    [DataContract]
    internal sealed class ManifestBlob
    {
        [DataMember(Name = "size")] public long Size;
        [DataMember(Name = "sha256")] public string Sha256;
    }

    [DataContract]
    internal sealed class Manifest
    {
        [DataMember(Name = "format")] public int Format;
        [DataMember(Name = "product")] public string Product;
        [DataMember(Name = "version")] public int Version;
        [DataMember(Name = "exe")] public string Exe;          // executável do jogo, relativo à raiz
        [DataMember(Name = "launcher")] public ManifestBlob Launcher;  // opcional: auto-update
        [DataMember(Name = "delete")] public string[] Delete;  // arquivos antigos a remover
        [DataMember(Name = "files")] public ManifestFile[] Files;

        // Confere a assinatura ECDSA (P-256) e depois desserializa.
        // SÓ chame isto com o body EXATAMENTE como veio do servidor (nunca releia/reformate antes).
        public static Manifest ParseVerified(byte[] body, string signatureB64)
        {
            byte[] sig;
            try { sig = Convert.FromBase64String(signatureB64.Trim()); }
            catch (FormatException) { throw new SecurityException("assinatura ilegível"); }
            // A raw P-256 signature is r and s at 32 bytes each, 64 in all; any other length is
            // refused before verifying.
            if (sig.Length != 64) throw new SecurityException("assinatura com tamanho inválido");

            // Only the public point is needed to verify.
            var pub = new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint
                {
                    X = Convert.FromBase64String("O51gStH95pLJzFVuJhFDieWviinqvtpUMxf7Pqjb/g8="),
                    Y = Convert.FromBase64String("fYu2ztwiiFWlg2IfAf7FWnZo176nZK8+XCUm04eZh6A="),
                },
            };
            using (var ecdsa = ECDsa.Create(pub))
            {
                if (!ecdsa.VerifyData(body, sig, HashAlgorithmName.SHA256))
                    throw new SecurityException("assinatura do manifesto NÃO confere");
            }

            // Deserialized only after the signature passes, and from the same bytes that were
            // verified.
            Manifest m;
            using (var ms = new MemoryStream(body))
                m = (Manifest)new DataContractJsonSerializer(typeof(Manifest)).ReadObject(ms);

            m.Validate();
            return m;
        }

        /// <summary>
        /// Lowercase only; an uppercase hash is refused.
        /// </summary>
        private static readonly Regex Hex64 = new Regex(@"^[0-9a-f]{64}$", RegexOptions.CultureInvariant);

        private void Validate()
        {
            if (Format != 1 || Product != "DOM2") throw new SecurityException("manifesto de outro produto/formato");
            if (Version < 1) throw new SecurityException("versão inválida");
            // Null or empty file lists are refused alike.
            if (Files == null || Files.Length == 0) throw new SecurityException("manifesto vazio");

            // O executável do jogo fica na raiz: nada de caminho, e ele TEM que estar na lista.
            PathGuard.CheckRelative(Exe ?? "");
            // CheckRelative has already thrown on a null Exe, so it is non-null here. Any slash is
            // refused, so the exe must sit at the root. The case-insensitive match in Files
            // ensures that it is installed and hashed.
            if (!Exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || Exe.Contains("/") || Exe.Contains("\\")
                || Array.Find(Files, f => string.Equals(f.Path, Exe, StringComparison.OrdinalIgnoreCase)) == null)
                throw new SecurityException("executável do jogo inválido: " + Exe);

            foreach (var f in Files)
            {
                PathGuard.CheckRelative(f.Path);
                // A size of 0 passes; only negative sizes fail.
                if (f.Size < 0 || f.Sha256 == null || !Hex64.IsMatch(f.Sha256)) throw new SecurityException("entrada inválida: " + f.Path);
            }
            if (Launcher != null) { if (Launcher.Sha256 == null || !Hex64.IsMatch(Launcher.Sha256)) throw new SecurityException("hash do launcher inválido"); }
            // A missing delete list counts as empty.
            foreach (string d in (Delete ?? new string[0])) PathGuard.CheckRelative(d);
        }
    }

    internal sealed class SecurityException : Exception
    {
        public SecurityException(string msg) : base(msg) { }
    }

    // Validação de caminho: nada escapa da pasta do jogo, e o launcher não se toca.
    internal static class PathGuard
    {
        /// <summary>
        /// The entry assembly's own file name is added, so the running launcher is protected
        /// whatever it is called; an empty name is skipped in EhOPatcher.
        /// </summary>
        private static readonly string[] NomesDoPatcher =
        {
            "LauncherDOM2.exe",                  // o patcher .NET: NUNCA atualizado por aqui
            "DOM2.exe",                          // legado: também protegido
            Path.GetFileName(System.Reflection.Assembly.GetEntryAssembly()?.Location ?? ""),
        };

        private static bool EhOPatcher(string name)
        {
            foreach (string n in NomesDoPatcher)
            {
                if (string.IsNullOrEmpty(n)) continue;
                // The name-plus-dot prefix also catches companion files, such as X.exe.config, for
                // each protected X.
                if (name.Equals(n, StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith(n + ".", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        public static void CheckRelative(string rel)
        {
            // Whitespace-only paths and paths over 260 characters are refused outright.
            if (string.IsNullOrWhiteSpace(rel) || rel.Length > 260) throw new SecurityException("caminho vazio ou longo demais");
            // A colon anywhere is refused, which covers drive letters and named streams; leading
            // slashes and NUL are refused too.
            if (rel.IndexOf(':') >= 0 || rel.StartsWith("/") || rel.StartsWith("\\") || rel.Contains("\0"))
                throw new SecurityException("caminho absoluto recusado: " + rel);
            foreach (string part in rel.Split('/', '\\'))
            {
                // Empty segments from doubled or trailing slashes are refused, as are . and .. and
                // segments ending in a dot or space, which Windows trims.
                if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" "))
                    throw new SecurityException("caminho suspeito recusado: " + rel);
                if (part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new SecurityException("caractere inválido: " + rel);
            }
            string name = Path.GetFileName(rel);
            // Checked on the last segment, so the protection holds in any subfolder; names with
            // the reserved prefix here are refused too.
            if (EhOPatcher(name) || name.StartsWith(".dom2", StringComparison.OrdinalIgnoreCase))
                throw new SecurityException("o manifesto não pode mexer no patcher: " + rel);
        }

        // Resolve dentro da raiz e CONFIRMA que o resultado continua lá dentro (defesa em profundidade).
        public static string Resolve(string root, string rel)
        {
            CheckRelative(rel);
            // The trailing separator stops a sibling from passing: root C:\Game becomes C:\Game\,
            // so C:\Game2\x fails the prefix check.
            string rootFull = Path.GetFullPath(root).TrimEnd('\\') + "\\";
            // GetFullPath folds any remaining relative parts before the containment check.
            string full = Path.GetFullPath(Path.Combine(rootFull, rel.Replace('/', '\\')));
            if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                throw new SecurityException("caminho fora da pasta do jogo: " + rel);
            return full;
        }
    }
}
