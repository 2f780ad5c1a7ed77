using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;
using Evritra.QualityStats;
using Newtonsoft.Json.Linq;

namespace Connect2.Tests
{
    /// <summary>
    /// A temp folder for the metrics library and a loopback HTTP server (127.0.0.1, a free port)
    /// that serves the subscription file and collects posted events. The library's subscription
    /// address and system data root are pointed here for the test and put back afterwards.
    /// </summary>
    internal sealed class MetricsHost : IDisposable
    {
        private const string SubscriptionFile = "subscription-1.2.xml";
        private static readonly Assembly Library = typeof(EvritraQualityStats).Assembly;
        private readonly FieldInfo urlField = Library.GetType("Evritra.QualityStats.Services.SubscriptionCache.SubscriptionManager")
            .GetField("ProdSubscriptionFileUrl", BindingFlags.NonPublic | BindingFlags.Static);
        private readonly FieldInfo rootField = Library.GetType("Evritra.QualityStats.Services.Constants")
            .GetField("SystemDataFolderRoot", BindingFlags.Public | BindingFlags.Static);
        private readonly object savedUrl;
        private readonly object savedRoot;
        private readonly ConcurrentQueue<KeyValuePair<string, string>> posts = new ConcurrentQueue<KeyValuePair<string, string>>();
        private HttpListener listener;
        private byte[] subscription;

        /// <summary>
        /// How many times the subscription file was asked for.
        /// </summary>
        public int SubscriptionRequests;

        /// <summary>
        /// The status the subscription file is served with.
        /// </summary>
        public HttpStatusCode SubscriptionStatus = HttpStatusCode.OK;

        public MetricsHost()
        {
            Folder = Path.Combine(Path.GetTempPath(), "c2-metrics-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            savedUrl = urlField.GetValue(null);
            savedRoot = rootField.GetValue(null);
            urlField.SetValue(null, Url + SubscriptionFile);
            rootField.SetValue(null, Folder);
        }

        public string Folder { get; private set; }

        public string Url { get; private set; }

        /// <summary>
        /// The library's own folder for an install folder given as this temp folder.
        /// </summary>
        public string DataFolder
        {
            get { return Path.Combine(Folder, "QualityStats"); }
        }

        /// <summary>
        /// An instance for the app ID C2Test under the app's own name: the library keeps its named
        /// locks in static fields, one app name per process, and an instance under another name
        /// would swap the locks under the app's running instance (a lock taken on one and released
        /// on the other stays held).
        /// </summary>
        public EvritraQualityStats Create()
        {
            return new EvritraQualityStats("Connect2", "1.0", Folder, "C2Test");
        }

        /// <summary>
        /// Starts serving: until then nothing listens on the port.
        /// </summary>
        public void Start(string subscriptionXml)
        {
            subscription = Encoding.UTF8.GetBytes(subscriptionXml);
            listener = new HttpListener();
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The events posted to a collector path ("google" or "ludp"), in order of arrival.
        /// </summary>
        public List<JObject> Events(string path)
        {
            return posts.Where(p => p.Key == "/" + path).SelectMany(p => JObject.Parse(p.Value)["events"]).Cast<JObject>().ToList();
        }

        public bool WaitFor(Func<bool> condition)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// A subscription that enables the app and sends both repositories to this server, signed
        /// with a fresh key; tampered changes it after signing.
        /// </summary>
        public string Subscription(string appId, bool tampered = false)
        {
            string xml = "<Subscription><App AppId=\"" + appId + "\" ReportUsageStatistics=\"true\">"
                + "<Setting Key=\"LogToGoogle\" Value=\"true\" /><Setting Key=\"LogToLUDP\" Value=\"true\" />"
                + "<Setting Key=\"GoogleUrl\" Value=\"" + Url + "google\" /><Setting Key=\"LudpUrl\" Value=\"" + Url + "ludp\" />"
                + "</App></Subscription>";
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml);
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                var signed = new SignedXml(doc) { SigningKey = rsa };
                var reference = new Reference("");
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                signed.AddReference(reference);
                signed.KeyInfo = new KeyInfo();
                signed.KeyInfo.AddClause(new RSAKeyValue(rsa));
                signed.ComputeSignature();
                doc.DocumentElement.AppendChild(doc.ImportNode(signed.GetXml(), true));
            }
            return tampered ? doc.OuterXml.Replace(Url + "ludp", Url + "other") : doc.OuterXml;
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                byte[] reply = new byte[0];
                if (context.Request.Url.AbsolutePath == "/" + SubscriptionFile)
                {
                    Interlocked.Increment(ref SubscriptionRequests);
                    reply = subscription;
                    context.Response.StatusCode = (int)SubscriptionStatus;
                }
                else
                {
                    using (var reader = new StreamReader(context.Request.InputStream))
                    {
                        posts.Enqueue(new KeyValuePair<string, string>(context.Request.Url.AbsolutePath, reader.ReadToEnd()));
                    }
                }
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            if (listener != null)
            {
                listener.Close();
            }
            urlField.SetValue(null, savedUrl);
            rootField.SetValue(null, savedRoot);
            Directory.Delete(Folder, true);
            File.Delete(Path.Combine(Path.GetTempPath(), SubscriptionFile));
        }
    }
}
