/*
 * Holds a constant client version identifier and a fixed, ordered list of six application file
 * names as static data.
 */
namespace CalnoTra.Launcher {
    internal static class ClientVersion {
        internal const string Id = "1.2.0-29b9c20b0e2fe160";
        internal static readonly string[] AppFiles = {
            "package.json",
            "main.cjs",
            "policy.cjs",
            "bootstrap.js",
            "desktop-auth.cjs",
            "preload.cjs"
        };
    }
}
