using System.Resources;

namespace Matrox
{
    /// <summary>
    /// The updater's text resources (Resources.resx), with %name% placeholders that the callers
    /// replace.
    /// </summary>
    public static class MatroxCommon
    {
        public static ResourceManager ResourceManager = new ResourceManager("Matrox.Resources", typeof(MatroxCommon).Assembly);

        public static string GetResourceString(string name)
        {
            return ResourceManager.GetString(name);
        }
    }
}
