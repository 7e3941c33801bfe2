using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace EasyIoT.Tests
{
    /// <summary>
    /// Runs the built server (EasyIoT's output) with mono in a folder of its own, on free
    /// ports, and talks to it over HTTP as a user does.
    /// </summary>
    public class Server : IDisposable
    {
        public readonly string Dir;
        /// <summary>
        /// The HTTP port that Start waits on and requests go to; set it after moving the server.
        /// </summary>
        public int Port;
        public readonly int SslPort;
        public readonly StringBuilder Output = new StringBuilder();
        private Process _process;

        public Server()
        {
            Dir = Path.Combine(Path.GetTempPath(), "easyiot-" + Guid.NewGuid().ToString("N"));
            CopyFolder(BuildFolder, Dir);
            Port = FreePort();
            SslPort = FreePort();
            EditConfig(root =>
            {
                root.Element("WebInterface").Element("HttpPort").Value = Port.ToString();
                root.Element("WebInterface").Element("SslPort").Value = SslPort.ToString();
            });
        }

        public static string RepoRoot
        {
            get { return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..")); }
        }

        public static string BuildFolder
        {
            get
            {
                string configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
                return Path.Combine(RepoRoot, "EasyIoT", "bin", configuration, "net48");
            }
        }

        private static readonly HashSet<int> _givenPorts = new HashSet<int>();

        /// <summary>
        /// A port that is free now and that no other test of this run has been given, since the
        /// servers of tests running side by side bind theirs later.
        /// </summary>
        public static int FreePort()
        {
            while (true)
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                lock (_givenPorts)
                    if (_givenPorts.Add(port))
                        return port;
            }
        }

        /// <summary>
        /// Whether something accepts connections on the port at 127.0.0.1.
        /// </summary>
        public static bool Accepts(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public string ConfigFile
        {
            get { return Path.Combine(Dir, "config", "systemconfig.xml"); }
        }

        /// <summary>
        /// Changes config/systemconfig.xml while the server is stopped.
        /// </summary>
        public void EditConfig(Action<XElement> edit)
        {
            XDocument doc = XDocument.Load(ConfigFile);
            edit(doc.Root);
            doc.Save(ConfigFile);
        }

        /// <summary>
        /// Starts the server on a terminal of its own (script(1)), since Mono sees Ctrl+C only on
        /// a terminal, and waits until it answers on its HTTP port. preload, when given, is
        /// LD_PRELOADed into the server alone; configHome, when given, is its XDG_CONFIG_HOME.
        /// </summary>
        public void Start(string preload = null, string configHome = null)
        {
            string command = (preload == null ? "" : "LD_PRELOAD=" + preload + " ") +
                (configHome == null ? "" : "XDG_CONFIG_HOME=" + configHome + " ") + "exec mono EasyIoT.exe";
            var info = new ProcessStartInfo("script", "-qfec \"" + command + "\" /dev/null")
            {
                WorkingDirectory = Dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true
            };
            _process = new Process { StartInfo = info };
            _process.OutputDataReceived += (s, e) => { lock (Output) Output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (s, e) => { lock (Output) Output.AppendLine(e.Data); };
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            for (int i = 0; i < 300; i++)
            {
                if (Accepts(Port))
                    return;
                Thread.Sleep(100);
            }
            throw new Exception("server did not start: " + Log);
        }

        public string Log
        {
            get { lock (Output) return Output.ToString(); }
        }

        public bool HasExited
        {
            get { return _process.HasExited; }
        }

        /// <summary>
        /// Types Ctrl+C on the server's terminal and waits for the process to end.
        /// </summary>
        public void Interrupt()
        {
            _process.StandardInput.Write("\x03");
            _process.StandardInput.Flush();
            if (!_process.WaitForExit(20000))
                throw new Exception("server did not stop: " + Log);
        }

        public void Dispose()
        {
            try
            {
                if (_process != null && !_process.HasExited)
                    _process.Kill();
            }
            catch
            {
            }
            try
            {
                Directory.Delete(Dir, true);
            }
            catch
            {
            }
        }

        public Response Get(string path, string user = "admin", string password = "admin")
        {
            return Send("GET", path, null, user, password);
        }

        public Response Post(string path, string body, string user = "admin", string password = "admin")
        {
            return Send("POST", path, body, user, password);
        }

        /// <summary>
        /// A request to http://127.0.0.1:Port/Api/EasyIoT/ + path, with Basic credentials unless
        /// user is null.
        /// </summary>
        public Response Send(string method, string path, string body, string user, string password)
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + "/Api/EasyIoT/" + path);
            request.Method = method;
            request.AllowAutoRedirect = false;
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            if (user != null)
                request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
            if (body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                request.ContentLength = bytes.Length;
                using (Stream stream = request.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                response = (HttpWebResponse)e.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return new Response
                {
                    Status = (int)response.StatusCode,
                    Body = reader.ReadToEnd(),
                    Location = response.Headers["Location"],
                    Authenticate = response.Headers["WWW-Authenticate"]
                };
            }
        }

        /// <summary>
        /// The "response" value of a {"response":"..."} answer.
        /// </summary>
        public static string Simple(Response response)
        {
            return (string)Newtonsoft.Json.Linq.JObject.Parse(response.Body)["response"];
        }

        /// <summary>
        /// Polls until the condition holds or the time runs out; answers whether it held.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int milliseconds)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds)
            {
                if (condition())
                    return true;
                Thread.Sleep(200);
            }
            return condition();
        }

        private static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string folder in Directory.GetDirectories(from))
            {
                string name = Path.GetFileName(folder);
                if (name != "log" && name != "programs" && name != "runtimes")
                    CopyFolder(folder, Path.Combine(to, name));
            }
        }
    }

    public class Response
    {
        public int Status;
        public string Body;
        public string Location;
        public string Authenticate;
    }
}
