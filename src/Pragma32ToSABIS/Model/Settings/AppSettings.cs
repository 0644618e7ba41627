/*
 * Typed settings bound from configuration: the database connection string, the remote service URL
 * with its client id and secret, and flags for temp-file logging and for skipping the send. Every
 * string property defaults to empty, so a missing key binds as an empty string rather than null.
 */
namespace Pragma32ToSABIS.Model.Settings
{
    public class AppSettings
    {
        public PragmaDBConfigPars PragmaDB { get; set; }
        public SABISConfigPars SABIS { get; set; }
        public OtherConfigPars Other { get; set; }
    }

    public class OtherConfigPars
    {
        public bool LogToTmpFile { get; set; }
        public bool WithoutSendingToSABIS { get; set; }
    }

    public class PragmaDBConfigPars
    {
        public string ConnectionString { get; set; } = "";
    }

    public class SABISConfigPars
    {
        public string Url { get; set; } = "";
        public string ClientId { get; set; } = "";
        public string Secret { get; set; } = "";
    }
}
