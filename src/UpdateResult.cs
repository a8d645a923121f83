/*
 * Declares UpdateResult, with its two values Ready and LauncherUpdated.
 */
namespace DOM2Launcher
{
    internal enum UpdateResult { Ready, LauncherUpdated }
}
