/*
 * Calls the SABIS REST service. Every operation first gets a new bearer token with Basic client
 * credentials, then either posts an invoice XML wrapped in JSON or fetches invoice state changes
 * since a date. GetToken rebuilds the shared static HttpClient and blocks on GetAuthToken, so the
 * request that follows runs on that fresh client. Invoice outcomes are stored through
 * MDBQuery.IEVP_InvoiceImportResultsApp. Error bodies, either an HTML page or a JSON list of
 * ErrorDetails, are written to the Logs folder and thrown. GlbSettings flags control whether
 * anything is sent or logged.
 */
using Pragma32ToSABIS.Model;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Pragma32ToSABIS
{
    public static class HttpClientHelper
    {
        /// <summary>
        /// Replaced on every InitHttpClient call. The send methods rely on GetToken having created
        /// it just before they use it.
        /// </summary>
        static System.Net.Http.HttpClient? httpClient;
        /// <summary>
        /// Holds the last parsed auth response and is cleared when auth fails. Only access_token is
        /// read from it.
        /// </summary>
        static TokenData? tokenData;

        /// <summary>
        /// Returns true whenever it returns at all. new Uri throws UriFormatException if UrlSABIS
        /// is empty or not an absolute URL.
        /// </summary>
        public static Boolean InitHttpClient()
        {
            httpClient = new System.Net.Http.HttpClient();
            httpClient.BaseAddress = new Uri(GlbSettings.UrlSABIS);

            return true;
        }

        /// <summary>
        /// POSTs an empty JSON body to /api/auth with Basic credentials and returns access_token,
        /// or "" when the body has none. A non-success status throws with the response body as the
        /// message. httpClient must already be created.
        /// </summary>
        public static async Task<string> GetAuthToken()
        {
            string retVal = "";
            using var request = new System.Net.Http.HttpRequestMessage(
                new System.Net.Http.HttpMethod("POST"), GlbSettings.UrlSABIS + "/api/auth");

            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls13;
            // For example, id "abc" and secret "xyz" combine to "abc:xyz", which becomes
            // "YWJjOnh5eg==". Encoding.ASCII turns any non-ASCII character into "?" before
            // encoding.
            string combined = GlbSettings.SistemosKlientoID + ":" + GlbSettings.SistemosPrisijungimoKodas;
            var encoding = System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(combined));
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", encoding);
            request.Content = new StringContent(@"", System.Text.Encoding.UTF8, "application/json");

            using (var response = await httpClient.SendAsync(request))
            {
                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    tokenData = Helpers.GetTokenData(responseContent);
                    if (tokenData != null && tokenData.access_token != null)
                        retVal = tokenData.access_token;
                    else
                        retVal = "";

                    if (retVal != "")
                    {
                        System.Console.WriteLine($"Got Access Token");
                    }
                }
                else
                {
                    tokenData = null;
                    retVal = "";
                    var responseContent = await response.Content.ReadAsStringAsync();
                    throw new Exception(responseContent);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Blocking on .Result wraps failures in an AggregateException. That exception is caught
        /// here, so callers only ever see "" for any auth or network failure, plus a console line.
        /// </summary>
        private static string GetToken()
        {
            string retVal = "";
            if (InitHttpClient())
            {
                try
                {
                    retVal = GetAuthToken().Result;
                }
                catch (Exception e)
                {
                    System.Console.WriteLine($"Error: {e.Message}");
                }
            }
            else
            {
                System.Console.WriteLine($"failed to init HttpClient");
                System.Console.WriteLine("---------------------------------------------------------");
            }

            return retVal;
        }

        /// <summary>
        /// Optionally logs the request XML, then, unless sending is disabled or Term is set, gets a
        /// token, posts the invoice and stores the outcome. It returns "" after a send, since
        /// failures throw, or a message for an empty token or disabled sending.
        /// </summary>
        public static async Task<string> PostInvoice(Int64 ievp_InvoiceID, string xml, string? invoiceUID)
        {
            string result = "";

            if (GlbSettings.LogToTmpFile)
                WriteToLogFile("PostInvoice_" + ievp_InvoiceID.ToString() + "_Request.xml", xml);

            // Term is set by the TERM or DEBUG mode in Program, so those modes build and can log
            // the XML but never call SABIS.
            if (!GlbSettings.WithoutSendingToSABIS && !GlbSettings.Term)
            {
                string token = HttpClientHelper.GetToken();
                if (token != "")
                {
                    using var request = new System.Net.Http.HttpRequestMessage(
                        new System.Net.Http.HttpMethod("POST"), GlbSettings.UrlSABIS + "/api/invoices");

                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls13;
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                    string invoiceUIDTemp = "";
                    // For example, invoiceUID "X1" appends ,"InvoiceUID":"X1", giving {"eInvoice":
                    // "<escaped xml>","InvoiceUID":"X1"}.
                    if (invoiceUID != null && invoiceUID != "")
                        invoiceUIDTemp = @",""InvoiceUID"":""" + invoiceUID + @"""";

                    // Encode escapes quotes, backslashes and control characters so the XML fits in
                    // a JSON string. UnsafeRelaxedJsonEscaping leaves <, >, & and non-ASCII
                    // letters readable.
                    string jsonTxt = @"{""eInvoice"": """ + JsonEncodedText.Encode(xml, System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping) + @"""" + invoiceUIDTemp + @"}";
                    if (GlbSettings.LogToTmpFile)
                        WriteToLogFile("PostInvoice_" + ievp_InvoiceID.ToString() + "_Request.json", jsonTxt);

                    request.Content = new StringContent(jsonTxt, System.Text.Encoding.UTF8, "application/json");


                    if (invoiceUID != null && invoiceUID != "")
                    {
                        System.Console.WriteLine("Pranešimas siunčiamas į SABIS (" + invoiceUID + ")");
                    }
                    else
                    {
                        System.Console.WriteLine("Pranešimas siunčiamas į SABIS");
                    }

                    using (var response = await httpClient.SendAsync(request))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            var responseContent = await response.Content.ReadAsStringAsync();

                            // When the response carries an invoiceUID, it replaces the passed
                            // value before storage. Otherwise the caller's value, possibly null,
                            // is stored.
                            var invoiceUIDResponse = JsonSerializer.Deserialize<InvoiceUID>(responseContent);
                            if (invoiceUIDResponse != null && invoiceUIDResponse.invoiceUID != null)
                            {
                                System.Console.WriteLine("SUCCESS InvoiceUID: " + invoiceUIDResponse.invoiceUID + " Response content: " + responseContent);
                                invoiceUID = invoiceUIDResponse.invoiceUID;
                            }
                            else
                            {
                                System.Console.WriteLine("SUCCESS Response content: " + responseContent);
                            }

                            if (GlbSettings.LogToTmpFile)
                                WriteToLogFile("PostInvoice_" + ievp_InvoiceID.ToString() + "_Response.json", responseContent);

                            // Success is recorded with the error flag false and an empty message.
                            MDBQuery.IEVP_InvoiceImportResultsApp(ievp_InvoiceID, false, "", invoiceUID);
                        }
                        else
                        {
                            string errRespContent = await response.Content.ReadAsStringAsync();
                            // An HTML page cannot be read as the JSON error list, so it is logged,
                            // stored and thrown as it is.
                            if (errRespContent.Contains("<html><body>"))
                            {
                                WriteToLogFile("PostInvoice_" + ievp_InvoiceID.ToString() + "_Response_Err.txt", errRespContent);
                                MDBQuery.IEVP_InvoiceImportResultsApp(ievp_InvoiceID, true, errRespContent, "");
                                throw new Exception(errRespContent);
                            }
                            else
                            {
                                // For text such as 'x content=[Bad value ]; fpi="…', the substring
                                // starts after "content=[" and its length stops one character
                                // before "]; fpi=", giving "Bad value". Each message goes on its
                                // own line after a leading line break.
                                List<ErrorDetails>? responseErrorDetails = Helpers.GetErrMsgDetails(errRespContent);

                                string errMsg = "\r\n";
                                foreach (ErrorDetails ed in responseErrorDetails)
                                {
                                    string et = ed.errorText;
                                    if (et.Contains("content=[") && et.Contains("]; fpi=\""))
                                    {
                                        string msg = et.Substring(et.IndexOf("content=[") + "content=[".Length, et.IndexOf("]; fpi=") - (et.IndexOf("content=[") + "content=[".Length) - 1);
                                        errMsg += msg + "\r\n";
                                    }
                                    else
                                        errMsg += et + "\r\n";
                                }

                                // The failure is logged and stored before it is thrown, so the
                                // database already reflects the error when the caller catches it.
                                WriteToLogFile("PostInvoice_" + ievp_InvoiceID.ToString() + "_Response_Err.txt", errMsg);
                                MDBQuery.IEVP_InvoiceImportResultsApp(ievp_InvoiceID, true, errMsg, "");
                                throw new Exception(errMsg);
                            }
                        }


                    }
                }
                else
                {
                    // An empty token is stored as a failure but not thrown. The text is returned
                    // instead.
                    result = "Error: Empty token";
                    MDBQuery.IEVP_InvoiceImportResultsApp(ievp_InvoiceID, true, result, "");
                }
            }
            else
            {
                // No request is made and nothing is stored. Only the message is returned.
                result = "Išjungtas siuntimas į SABIS...";
            }

            return result;
        }


        /// <summary>
        /// GETs state changes since the date part of from, printing each invoice's states. Unlike
        /// PostInvoice, it ignores Term and throws on an empty token. It returns null when sending
        /// is disabled, otherwise the deserialized list, which may be empty.
        /// </summary>
        public static async Task<System.Collections.Generic.List<InvoiceStatesChanges>?> GetInvoiceStatesChanges(DateTime from)
        {
            System.Collections.Generic.List<InvoiceStatesChanges>? states = null;
            if (!GlbSettings.WithoutSendingToSABIS)
            {
                string token = HttpClientHelper.GetToken();

                if (token != "")
                {
                    using var request = new System.Net.Http.HttpRequestMessage(
                        new System.Net.Http.HttpMethod("GET"), GlbSettings.UrlSABIS + "/api/invoice-states?date=" + from.ToString("yyyy-MM-dd"));

                    // Allows TLS 1.2 and 1.3 here, while the auth and invoice requests set only
                    // TLS 1.3.
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                    using (var response = await httpClient.SendAsync(request))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            var responseContent = await response.Content.ReadAsStringAsync();

                            // A body of "null" yields null, which skips printing and is returned
                            // as the result.
                            var invoiceStates = JsonSerializer.Deserialize<System.Collections.Generic.List<InvoiceStatesChanges>>(responseContent);

                            System.Console.WriteLine($"SUCCESS Response:");
                            if (invoiceStates != null && invoiceStates.Count > 0)
                            {
                                foreach (InvoiceStatesChanges invState in invoiceStates)
                                {
                                    System.Console.WriteLine("------------------------------------------");
                                    System.Console.WriteLine(invState.invoiceUID.ToString());
                                    foreach (DataState dataState in invState.dataStates)
                                    {
                                        string note = "";
                                        if (dataState.note != null)
                                            note = " Note: " + dataState.note;

                                        System.Console.WriteLine("State: " + dataState.state.ToString() + note + " Date: " + dataState.date.ToString() + " System: " + dataState.system.ToString());
                                    }
                                    System.Console.WriteLine("------------------------------------------");
                                }
                            }

                            if (GlbSettings.LogToTmpFile)
                                WriteToLogFile("GetInvoiceStatesChanges_Response.json", responseContent);

                            states = invoiceStates;
                        }
                        else
                        {
                            // Failures are logged and thrown but not stored, unlike PostInvoice.
                            states = null;

                            var responseContent = await response.Content.ReadAsStringAsync();

                            System.Console.WriteLine(responseContent);

                            if (responseContent.Contains("<html><body>"))
                            {
                                WriteToLogFile("GetInvoiceStatesChanges_Response_Err.txt", responseContent);
                                throw new Exception(responseContent);
                            }
                            else
                            {

                                List<ErrorDetails>? responseErrorDetails = Helpers.GetErrMsgDetails(responseContent);

                                string errMsg = "\r\n";
                                foreach (ErrorDetails ed in responseErrorDetails)
                                {
                                    string et = ed.errorText;
                                    if (et.Contains("content=[") && et.Contains("]; fpi=\""))
                                    {
                                        string msg = et.Substring(et.IndexOf("content=[") + "content=[".Length, et.IndexOf("]; fpi=") - (et.IndexOf("content=[") + "content=[".Length) - 1);
                                        errMsg += msg + "\r\n";
                                    }
                                    else
                                        errMsg += et + "\r\n";
                                }

                                WriteToLogFile("GetInvoiceStatesChanges_Response_Err.txt", errMsg);

                                throw new Exception(errMsg);
                            }
                        }
                    }
                }
                else
                {
                    // Unlike PostInvoice, an empty token is an exception here.
                    states = null;
                    WriteToLogFile("GetInvoiceStatesChanges_Response_Err.txt", "Empty token");
                    throw new Exception("Empty token");
                }
            }
            else
            {
                System.Console.WriteLine("Išjungtas siuntimas į SABIS...");
                states = null;
            }
            return states;
        }

        /// <summary>
        /// Writes to a Logs folder under the app base directory, creating it if needed. The file
        /// name is "yyyyMMdd_HHmmss_" plus the template, in local time. Two writes with the same
        /// template in the same second overwrite each other.
        /// </summary>
        public static void WriteToLogFile(string fileNameTemplate, string text)
        {
            string tmpFileDir = System.IO.Path.Combine(AppContext.BaseDirectory, "Logs");

            if (!System.IO.Directory.Exists(tmpFileDir))
                System.IO.Directory.CreateDirectory(tmpFileDir);

            DateTime dt = DateTime.Now;

            System.IO.File.WriteAllText(System.IO.Path.Combine(tmpFileDir, dt.ToString("yyyyMMdd_HHmmss") + "_" + fileNameTemplate), text);
        }
    }
}
