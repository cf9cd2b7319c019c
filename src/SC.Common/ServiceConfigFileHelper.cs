/*
 * Edits the appSettings section of another executable's config file, given the path of that
 * executable; OpenExeConfiguration opens the path with ".config" appended.
 */
using System.Configuration;

namespace SC.Common
{
    public class ServiceConfigFileHelper
    {
        private readonly string serviceExePath;

        public ServiceConfigFileHelper(string serviceExePath)
        {
            this.serviceExePath = serviceExePath;
        }

        public void SetAppSetting(string key, string value)
        {
            Configuration configuration = ConfigurationManager.OpenExeConfiguration(serviceExePath);
            KeyValueConfigurationCollection settings = configuration.AppSettings.Settings;
            if (settings[key] == null)
            {
                settings.Add(key, value);
            }
            else
            {
                settings[key].Value = value;
            }
            // Modified mode writes only the changed settings. RefreshSection then drops this
            // process's cached appSettings so its next read sees the file, which matters only when
            // that file is this process's own config.
            configuration.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
        }
    }
}
