using System.Configuration;

namespace PrinoVex.UIFramework
{
    /// <summary>
    /// Reads the appSettings of the program's configuration file.
    /// </summary>
    public class Settings
    {
        public static string GetSettingValue(string p_key)
        {
            return ConfigurationManager.AppSettings[p_key];
        }
    }
}
