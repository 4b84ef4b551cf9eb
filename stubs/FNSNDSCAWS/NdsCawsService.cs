// Stand-in for the tax service FNSNDSCAWS, which is not here. A small HTTP server on a loopback address that
// answers the SOAP 1.1 NdsRequest from a registry file (INN;KPP;active from;active to, a header line first):
// each NP gets State 0 (active on its date), 1 (registered but not active on its date), 3 (the KPP does not
// match the INN) or 4 (INN not registered). An empty POST gets an HTTP error answer.
// Start: FNSNDSCAWS <address> <port>, with registry.csv beside the program.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace FNSNDSCAWS
{
    public class NdsCawsService : IDisposable
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Ns = "urn:ndscaws";

        private readonly HttpListener _listener = new HttpListener();
        private readonly string[][] _registry;

        public NdsCawsService(string address, int port, string registryFile)
        {
            _registry = File.ReadLines(registryFile).Skip(1).Select(line => line.Split(';')).ToArray();
            _listener.Prefixes.Add("http://" + address + ":" + port + "/");
            _listener.Start();
            Task.Run(Serve);
        }

        public static void Main(string[] args)
        {
            using (new NdsCawsService(args[0], int.Parse(args[1]), Path.Combine(AppContext.BaseDirectory, "registry.csv")))
            {
                Console.WriteLine("FNSNDSCAWS stand-in on http://{0}:{1}/ until stopped", args[0], args[1]);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return; // closed
                }
                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            if (body.Length == 0)
            {
                context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                context.Response.Close();
                return;
            }
            var answer = new XElement(Ns + "NdsResponse",
                XDocument.Parse(body).Descendants(Ns + "NP").Select(np => new XElement(Ns + "NP", np.Attributes(),
                    new XAttribute("State", State((string)np.Attribute("INN"), (string)np.Attribute("KPP"), (string)np.Attribute("DT"))))));
            byte[] bytes = Encoding.UTF8.GetBytes(new XElement(Soap + "Envelope", new XElement(Soap + "Body", answer)).ToString());
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private int State(string inn, string kpp, string dt)
        {
            var rows = _registry.Where(row => row[0] == inn).ToList();
            if (rows.Count == 0)
            {
                return 4;
            }
            if (kpp != null)
            {
                rows = rows.Where(row => row[1] == kpp).ToList();
                if (rows.Count == 0)
                {
                    return 3;
                }
            }
            DateTime date = string.IsNullOrEmpty(dt) ? DateTime.Today : Date(dt);
            return rows.Any(row => Date(row[2]) <= date && (row[3] == "" || date <= Date(row[3]))) ? 0 : 1;
        }

        private static DateTime Date(string text)
        {
            return DateTime.ParseExact(text, "dd.MM.yyyy", CultureInfo.InvariantCulture);
        }
    }
}
