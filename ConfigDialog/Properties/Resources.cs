using System.Drawing;

namespace DALSATRA.Ralritor.DisplayKey.Cradle.Properties
{
    /// <summary>
    /// The dialog's art, embedded in the assembly; meatball_black.ico is a blank placeholder.
    /// </summary>
    internal static class Resources
    {
        internal static Icon meatball_black
        {
            get { return new Icon(typeof(Resources).Assembly.GetManifestResourceStream("meatball_black.ico")); }
        }
    }
}
