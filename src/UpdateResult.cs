/*
 * Declares UpdateResult, with its two values Ready and LauncherUpdated.
 */
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace DOM2Launcher
{
    internal enum UpdateResult { Ready, LauncherUpdated }
}
