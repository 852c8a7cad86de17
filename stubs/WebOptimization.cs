// Stand-in for Microsoft.AspNet.Web.Optimization (System.Web.Optimization), which NuGet does not serve here.
// It keeps the bundles that BundleConfig registers; nothing renders them.
using System.Collections.Generic;

namespace System.Web.Optimization
{
    public static class BundleTable
    {
        public static BundleCollection Bundles { get; } = new BundleCollection();
    }

    public class BundleCollection : List<ScriptBundle>
    {
    }

    public class ScriptBundle
    {
        public ScriptBundle(string virtualPath)
        {
            Path = virtualPath;
        }

        public string Path { get; }

        public List<string> Files { get; } = new List<string>();

        public ScriptBundle Include(params string[] virtualPaths)
        {
            Files.AddRange(virtualPaths);
            return this;
        }
    }
}
