// Stand-in for the CommonAPI library (not the real thing): the attribute a plugin puts on its
// class to name the CommonAPI parts (submodules) it uses. The host can read it; every submodule of
// this stand-in is always available.
using System;

namespace CommonAPI
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CommonAPISubmoduleDependency : Attribute
    {
        public readonly string[] SubmoduleNames;

        public CommonAPISubmoduleDependency(params string[] submoduleNames)
        {
            SubmoduleNames = submoduleNames;
        }
    }
}
