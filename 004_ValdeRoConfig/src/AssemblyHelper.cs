using System;
using System.Reflection;

namespace ValdeRo.Config
{
    public static class AssemblyHelper
    {
        // allow these to be overwritten in the case of testing

        public static Func<Assembly?> GetEntryAssembly = Assembly.GetEntryAssembly;

        public static Func<Assembly> GetExecutingAssembly = Assembly.GetExecutingAssembly;
    }
}
