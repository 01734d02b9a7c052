using System.Collections.Generic;

namespace CalnoTra.Launcher
{
    /// <summary>
    /// One game client release: the id its folder is named after, the runtime it runs on and
    /// the app files the launcher carries, keyed by file name.
    /// </summary>
    internal sealed class ClientPackage
    {
        internal string Id;
        internal RuntimeSpec Runtime;
        internal Dictionary<string, byte[]> App;
    }
}
