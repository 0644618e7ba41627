/*
 * Console entry point. It loads appsettings.json into GlbSettings and builds a Sync over the
 * database connection string. It reads up to four positional arguments: command, expected version,
 * parameters and mode. It requires the version argument to equal this assembly's version, then
 * dispatches to Sync.GetInvoiceStatesChanges or Sync.PostInvoice. The returned code becomes the
 * exit code: -6 for usage or version errors, -9 for a caught SystemException, otherwise whatever
 * Sync returns.
 */
using Pragma32ToSABIS.DataAccess;
using Pragma32ToSABIS.Model.Settings;
using Pragma32ToSABIS.Settings;
using System.Reflection;
using System.Text;

internal class Program
{
    private static int Main(string[] args)
    {
        int retCode = 0;
        try
        {
            AppSettingsHandler appSettingsHandlerObj;
            // Settings must be copied into GlbSettings before Sync and HttpClientHelper run,
            // because those read the static values.
            appSettingsHandlerObj = new AppSettingsHandler("appsettings.json");
            AppSettings appSettings = appSettingsHandlerObj.GetAppSettings();

            GlbSettings.DBConnectionString = appSettings.PragmaDB.ConnectionString;
            GlbSettings.UrlSABIS = appSettings.SABIS.Url;
            GlbSettings.SistemosKlientoID = appSettings.SABIS.ClientId;
            GlbSettings.SistemosPrisijungimoKodas = appSettings.SABIS.Secret;
            GlbSettings.LogToTmpFile = appSettings.Other.LogToTmpFile;
            GlbSettings.WithoutSendingToSABIS = appSettings.Other.WithoutSendingToSABIS;

            Sync PragmaSync;
            PragmaSync = new Sync(GlbSettings.DBConnectionString);

            Console.OutputEncoding = Encoding.UTF8;
            // No arguments, or more than four, go to the error branch with -6.
            if (args != null && args.Length >= 1 && args.Length <= 4)
            {
                string command = "";
                string pragmaStructVer = "" ;
                string pragmaParams = "";
                string mode = "";

                switch (args.Length)
                {
                    case 1: { command = args[0]; break; }
                    case 2: { command = args[0]; pragmaStructVer = args[1]; break; }
                    case 3: { command = args[0]; pragmaStructVer = args[1]; pragmaParams = args[2]; break; }
                    case 4: { command = args[0]; pragmaStructVer = args[1]; pragmaParams = args[2]; mode = args[3]; break; }
                }

                // Mode is compared case-insensitively. Both TERM and DEBUG set Term, so neither
                // sends invoices and both pause at the end; only the banner differs. BREAK only
                // adds a pause, and mode is also passed to Sync.PostInvoice.
                if (mode.ToUpper() == "TERM")
                {
                    Console.WriteLine("-----------------------------------------------------------------------------------------");
                    Console.WriteLine("DEBUG with TERMINATION MODE - duomenys nebus perduoti WS, bet bus suformuotas request XML");
                    Console.WriteLine("-----------------------------------------------------------------------------------------");

                    GlbSettings.Term = true;
                }
                else if (mode.ToUpper() == "DEBUG")
                {
                    Console.WriteLine("-----------------------------------------------------------------------------------------");
                    Console.WriteLine("DEBUG MODE with pause at the end");
                    Console.WriteLine("-----------------------------------------------------------------------------------------");

                    GlbSettings.Term = true;
                }

                Version? assemblyVer = Assembly.GetExecutingAssembly().GetName().Version;
                string strAppVer = "";
                if (assemblyVer != null)
                {
                    strAppVer = assemblyVer.ToString();
                }
                if (pragmaStructVer != strAppVer)
                {
                    Console.WriteLine("Klaida - neatitinka Pragma duomenų struktūra ir šios programos versijos. Pragma struktūra: " + pragmaStructVer + ", šios programos versija: " + strAppVer);
                    Console.WriteLine("... spauskite bet kurį klavišą, kad užbaigti vykdymą ...");
                    // Console.ReadLine waits for a full line, ended with Enter, not a single key.
                    Console.ReadLine();
                    retCode = -6;
                }
                else
                {
                    string is64bitTitle = "";
                    if (Environment.Is64BitProcess)
                        is64bitTitle = "(64 bit)";
                    else
                        is64bitTitle = "(32 bit)";

                    Console.WriteLine("Pragma32 -> SABIS versija: " + strAppVer + " " + is64bitTitle);
                    // This process-wide setting is overwritten by HttpClientHelper before each of
                    // its requests.
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;
                    switch (command)
                    {
                        case "GetInvoiceStatesChanges":
                            {
                                // Pauses for BREAK, for Term, or when Sync returns below -1. Codes
                                // of -1 and above exit without waiting.
                                retCode = PragmaSync.GetInvoiceStatesChanges(pragmaParams);
                                if (mode.ToUpper() == "BREAK" || GlbSettings.Term)
                                {
                                    Console.WriteLine("... spauskite bet kurį klavišą, kad užbaigti vykdymą ...");
                                    Console.ReadLine();
                                }
                                else if (retCode < -1)
                                {
                                    Console.WriteLine("... spauskite bet kurį klavišą, kad užbaigti vykdymą ...");
                                    Console.ReadLine();
                                }

                                break;
                            }
                        // Both command names run the same handler. Every outcome pauses, whatever
                        // the mode or code.
                        case "PutInvoice":
                        case "PostInvoice":
                            {
                                retCode = PragmaSync.PostInvoice(pragmaParams, mode);
                                if (mode.ToUpper() == "BREAK" || GlbSettings.Term)
                                {
                                    Console.WriteLine("... spauskite bet kurį klavišą, kad užbaigti vykdymą ...");
                                    Console.ReadLine();
                                }
                                else if (retCode < -1)
                                {
                                    Console.WriteLine("... spauskite bet kurį klavišą, kad užbaigti vykdymą ...");
                                    Console.ReadLine();
                                }
                                else
                                {
                                    Console.WriteLine("... spauskite bet kurį klavišą, kad užbaigti vykdymą ...");
                                    Console.ReadLine();
                                }

                                break;
                            }
                        default:
                            {
                                // args[0] is the unrecognised command.
                                Console.WriteLine("Klaida - komanda: " + args[0] + " nerasta");
                                Console.WriteLine("... spauskite bet kurį klavišą, kad užbaigti vykdymą ...");
                                Console.ReadLine();
                                retCode = -6;
                                break;
                            }
                    }
                }
            }
            else
            {
                Console.WriteLine("Klaida - nenurodyta vykdymo komanda");
                Console.WriteLine("... spauskite bet kurį klavišą, kad užbaigti vykdymą ...");
                Console.ReadLine();
                retCode = -6;
            }
        }
        catch (SystemException ex)
        {
            // Only SystemException and its subclasses are caught here; an exception created
            // directly as Exception is not.
            Console.WriteLine("Klaida: " + ex.Message);
            Console.WriteLine("... spauskite bet kurį klavišą, kad užbaigti vykdymą ...");
            Console.ReadLine();
            retCode = -9;
        }

        // Becomes the process exit code.
        return retCode;
    }
}
