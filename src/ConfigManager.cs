/*
 * Reads and edits appSettings entries in the running application's own configuration file. Each
 * method opens the file afresh through Map. The methods that write save the file and refresh the
 * cached appSettings section, so later ConfigurationManager.AppSettings reads see the change.
 */
using System;
using System.Configuration;

namespace NORROTIA.T38TagLibrary
{
    public static class ConfigManager
    {
        /// <summary>
        /// Points at the configuration file of the current AppDomain, so edits go to the running
        /// application's config.
        /// </summary>
        public static ExeConfigurationFileMap Map = new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile };

        /// <summary>
        /// 添加
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public static bool AddSetting(string key, string value)
        {
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(Map, ConfigurationUserLevel.None);
            config.AppSettings.Settings.Add(key, value);

            // A failure to write throws rather than returning false, so the true result only means
            // no exception occurred.
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
            return true;
        }

        /// <summary>
        /// 读取
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string GetSetting(string key)
        {
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(Map, ConfigurationUserLevel.None);
            // The indexer returns null for a missing key, and so does this.
            string cfgValue = config.AppSettings.Settings[key]?.Value;
            return cfgValue;
        }

        /// <summary>
        /// 更新
        /// </summary>
        /// <param name="key"></param>
        /// <param name="newValue"></param>
        public static bool UpdateSetting(string key, string newValue)
        {
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(Map, ConfigurationUserLevel.None);
            // A missing key makes the indexer return null, so this line throws
            // NullReferenceException. The key must already exist, for example added through
            // AddSetting.
            string cfgValue = config.AppSettings.Settings[key].Value = newValue;

            config.Save();

            ConfigurationManager.RefreshSection("appSettings");
            return true;
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="key"></param>
        public static bool DeleteSeeting(string key)
        {
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(Map, ConfigurationUserLevel.None);
            config.AppSettings.Settings.Remove(key);

            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
            return true;
        }
    }
}
