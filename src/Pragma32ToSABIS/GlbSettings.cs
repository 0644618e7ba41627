/*
 * Holds process-wide settings as static properties over private static fields. Program.Main fills
 * them from appsettings.json and the command-line mode, and HttpClientHelper reads them to build
 * requests and to decide whether to send or log.
 */
using Pragma32ToSABIS.DataAccess;
using Pragma32ToSABIS.Model;

namespace Pragma32ToSABIS
{
    public static class GlbSettings
    {
        public static string DBConnectionString { get => dbConnectionString; set => dbConnectionString = value; }
        public static bool Term { get => term; set => term = value; }
        public static string UrlSABIS { get => urlSABIS; set => urlSABIS = value; }
        public static string SistemosKlientoID { get => sistemosKlientoID; set => sistemosKlientoID = value; }
        public static string SistemosPrisijungimoKodas { get => sistemosPrisijungimoKodas; set => sistemosPrisijungimoKodas = value; }
        public static bool LogToTmpFile { get => logToTmpFile; set => logToTmpFile = value; }
        public static bool WithoutSendingToSABIS { get => withoutSendingToSABIS; set => withoutSendingToSABIS = value; }



        /// <summary>
        /// Defaults apply until Main assigns values. Term stays false unless the TERM or DEBUG mode
        /// sets it, and the strings stay empty if configuration is never loaded.
        /// </summary>
        private static bool term = false;
        private static string dbConnectionString = "";
        private static string urlSABIS = "";
        private static string sistemosKlientoID = "";
        private static string sistemosPrisijungimoKodas = "";
        private static bool logToTmpFile = false;
        private static bool withoutSendingToSABIS = false;
    }
}
