/*
 * Appends timestamped lines to the launcher's log file, in the launcher's folder. A lock keeps the
 * lines of parallel downloads whole, and a failure to write is ignored so that logging never
 * stops the launcher.
 */
using System;
using System.IO;

namespace DOM2Launcher
{
    internal static class Log
    {
        // O prefixo .dom2 é reservado: nenhum manifesto toca neste arquivo.
        private static readonly string Arquivo = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".dom2launcher.log");
        private static readonly object Trava = new object();

        public static void Write(string msg)
        {
            try
            {
                lock (Trava)
                    File.AppendAllText(Arquivo, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + msg + Environment.NewLine);
            }
            catch (Exception) { }
        }
    }
}
