/*
 * Reads the extension from app settings on every access and falls back to ".html" when the key is
 * missing or empty.
 */
using System.Configuration;

namespace RewriteContentExtension
{
    public class Settings
    {
        public static string ContentExtension
        {
            get
            {
                string configExtension = ConfigurationManager.AppSettings["X:ContentExtension"];
                if (string.IsNullOrEmpty(configExtension))
                {
                    return ".html";
                }
                else
                {
                    return configExtension;
                }
            }
        }
    }
}
