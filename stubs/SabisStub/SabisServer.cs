// Stand-in for the SABIS web service, written from HttpClientHelper's calls: it checks the client's credentials and its
// tokens, parses the posted UBL e-invoice, hands out invoice UIDs and reports the invoices' states.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace SabisStub
{
    public class SabisServer : IDisposable
    {
        private static readonly XNamespace Ubl = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
        private static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
        private readonly HttpListener listener = new HttpListener();
        private readonly string basicCredentials;
        private readonly HashSet<string> tokens = new HashSet<string>();
        private readonly List<(string Uid, DateTime Date, string State)> states = new List<(string, DateTime, string)>();
        private int lastNumber;

        // The e-invoices received, by their UID.
        public Dictionary<string, string> Invoices { get; } = new Dictionary<string, string>();

        public SabisServer(string url, string clientId, string secret)
        {
            basicCredentials = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(clientId + ":" + secret));
            listener.Prefixes.Add(url.TrimEnd('/') + "/");
            listener.Start();
            _ = Serve();
        }

        public void Dispose() => listener.Close();

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) when (!listener.IsListening) { return; }

                (int status, object body) = Answer(context.Request);
                byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
            }
        }

        private static object Error(string text) => new[] { new { errorText = text } };

        private (int, object) Answer(HttpListenerRequest request)
        {
            string route = request.HttpMethod + " " + request.Url!.AbsolutePath;
            string? authorization = request.Headers["Authorization"];
            if (route == "POST /api/auth")
            {
                if (authorization != basicCredentials)
                    return (401, Error("Neteisingi kliento prisijungimo duomenys"));
                string token = Convert.ToHexString(Guid.NewGuid().ToByteArray());
                tokens.Add(token);
                return (200, new { access_token = token, token_type = "Bearer", expires_in = 3600 });
            }
            if (authorization == null || !authorization.StartsWith("Bearer ") || !tokens.Contains(authorization.Substring(7)))
                return (401, Error("Netinkamas arba nepateiktas prieigos raktas"));

            switch (route)
            {
                case "POST /api/invoices":
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                        return PostInvoice(reader.ReadToEnd());
                case "GET /api/invoice-states":
                    if (!DateTime.TryParseExact(request.QueryString["date"], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime from))
                        return (400, Error("Parametras date turi būti yyyy-MM-dd"));
                    return (200, states.Where(s => s.Date >= from).GroupBy(s => s.Uid).Select(g => new
                    {
                        invoiceUID = g.Key,
                        dataStates = g.Select(s => new { state = s.State, date = s.Date.ToString("s"), system = "SABIS", note = "" })
                    }));
                default:
                    return (404, Error("Nerastas " + route));
            }
        }

        private (int, object) PostInvoice(string body)
        {
            string? xml, uid;
            XElement root;
            try
            {
                using JsonDocument json = JsonDocument.Parse(body);
                xml = json.RootElement.GetProperty("eInvoice").GetString();
                uid = json.RootElement.TryGetProperty("InvoiceUID", out JsonElement given) ? given.GetString() : null;
                root = XDocument.Parse(xml ?? "").Root!;
            }
            catch (Exception e) when (e is JsonException || e is KeyNotFoundException || e is InvalidOperationException || e is XmlException)
            {
                return (400, Error("Netinkamas pranešimas: " + e.Message));
            }

            if (root.Name != Ubl + "Invoice")
                return (400, Error("Šakninis elementas turi būti " + (Ubl + "Invoice")));
            if (string.IsNullOrWhiteSpace((string?)root.Element(Cbc + "ID")))
                return (400, Error("Nenurodytas sąskaitos numeris (cbc:ID)"));
            if (uid != null && !Invoices.ContainsKey(uid))
                return (400, Error("Nežinomas InvoiceUID: " + uid));

            DateTime now = DateTime.Now;
            uid ??= now.Year + "/" + (++lastNumber).ToString("0000");
            Invoices[uid] = xml!;
            states.Add((uid, now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond)), "PROVIDED"));
            return (200, new { invoiceUID = uid });
        }
    }
}
