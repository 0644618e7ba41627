/*
 * Binds the "App" section of a required JSON file in the application base directory to
 * AppSettings. If the file is missing, the load throws. The constructor stores one result, and
 * each GetAppSettings call builds and binds the configuration again. A missing "App" section binds
 * to null.
 */
using Microsoft.Extensions.Configuration;
using Pragma32ToSABIS.Model.Settings;

namespace Pragma32ToSABIS.Settings
{
    public class AppSettingsHandler
    {
        private string _filename;
        private AppSettings _config;

        public AppSettingsHandler(string filename)
        {
            _filename = filename;
            _config = GetAppSettings();
        }

        public AppSettings GetAppSettings()
        {
            var builder = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile(_filename, optional: false, reloadOnChange: true);

            var config = builder.Build();

            return config.GetSection("App").Get<AppSettings>();
        }
    }
}
