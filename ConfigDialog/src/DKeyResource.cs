using System.Resources;

namespace DALSATRA.Ralritor.DisplayKey.Cradle
{
    /// <summary>
    /// Texts shown on the settings dialog, looked up by key in DKeyResource.restext for the
    /// current UI culture.
    /// </summary>
    public static class DKeyResource
    {
        private static readonly ResourceManager texts =
            new ResourceManager("DALSATRA.Ralritor.DisplayKey.Cradle.DKeyResource", typeof(DKeyResource).Assembly);

        public static string GetLocalizedText(string key)
        {
            return texts.GetString(key);
        }
    }
}
