using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Telmevo.Tests
{
    /// <summary>
    /// Installs and starts the agent as the README does: the cloud stand-in, the installer stand-in into a folder of
    /// its own, then TelmevoService.exe under Mono with its own registry, event log and host model.
    /// </summary>
    public class AgentHost : IDisposable
    {
        public const string AgentId = "6f1c2a9e-0b7d-4c52-9a1e-3d5f8b2c7e10";
        public static readonly string Root = FindRoot();
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "agent-" + Guid.NewGuid().ToString("N"));
        public string InstallDir => Path.Combine(Folder, "install");
        public string ModelFile => Path.Combine(Folder, "model.json");
        public string EventLogDir => Path.Combine(Folder, "evlog");
        public readonly int Port = FreePort();
        public readonly Dictionary<string, string> Environment;
        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
        private Process _cloud;
        private Process _agent;

        public AgentHost(string role)
        {
            Directory.CreateDirectory(InstallDir);
            Process.Start("cp", $"-a \"{AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/')}/.\" \"{InstallDir}\"").WaitForExit();
            Directory.CreateDirectory(Path.Combine(Folder, "system32"));
            foreach (var file in new[] { "secedit.exe", "WindowsHost.dll", "Newtonsoft.Json.dll" })
                File.Copy(Path.Combine(InstallDir, file), Path.Combine(Folder, "system32", file));
            Directory.CreateDirectory(Path.Combine(Folder, "tmp"));
            Environment = new Dictionary<string, string>
            {
                ["MONO_IOMAP"] = "all",
                ["MONO_REGISTRY_PATH"] = Path.Combine(Folder, "registry"),
                ["MONO_EVENTLOG_TYPE"] = "local:" + EventLogDir,
                ["TELMEVO_HOST_MODEL"] = ModelFile,
                ["SystemRoot"] = Folder,
                ["MONO_PATH"] = Path.Combine(Folder, "system32"),
                ["TMPDIR"] = Path.Combine(Folder, "tmp"),
                ["CLOUD_PORT"] = Port.ToString(),
                ["CLOUD_STATE"] = Path.Combine(Folder, "cloud", "state.json"),
            };
            StartCloud();
            var setup = Run(Path.Combine(InstallDir, "Telmevo-Agent-Setup.exe"), $"/quiet GUID=\"{AgentId}\" PASSWORD=\"agent-password-1\" MSGURI=\"{BaseUri}\" APIURI=\"{BaseUri}\" REGION=\"US\" AGENTROLE=\"{role}\" INSTALLDIR=\"{InstallDir}\"");
            setup.WaitForExit();
            if (setup.ExitCode != 0)
                throw new InvalidOperationException("The installer stand-in failed: " + setup.ExitCode);
            foreach (var db in new[] { "QpAgent.db", "QpAgent.db-shm", "QpAgent.db-wal" })
                File.Delete(Path.Combine(Core.Constants.Constants.AppDataSystemProfile, db));
            StartAgent();
        }

        public string BaseUri => $"http://127.0.0.1:{Port}";

        public Process AgentProcess => _agent;

        public void StartCloud()
        {
            _cloud = Run("node", $"\"{Path.Combine(Root, "stubs", "cloud", "server.js")}\"");
            WaitFor(() => Get("/operator/state") != null, 30);
        }

        public void StopCloud()
        {
            _cloud.Kill();
            _cloud.WaitForExit();
        }

        public void StartAgent()
        {
            _agent = Run(Path.Combine(InstallDir, "TelmevoService.exe"), "");
            WaitFor(() => ((JArray)Get("/operator/agents")).Count > 0, 120);
        }

        /// <summary>Sends one command through the cloud stand-in's operator entry and returns the agent's reply.</summary>
        public JObject Command(string command, object parameters = null)
        {
            var body = new JObject { ["command"] = command, ["params"] = parameters == null ? new JObject() : JObject.FromObject(parameters) };
            var response = _http.PostAsync(BaseUri + "/operator/command", new StringContent(body.ToString(), Encoding.UTF8, "application/json")).Result;
            return (JObject)JObject.Parse(response.Content.ReadAsStringAsync().Result)["reply"];
        }

        /// <summary>What the agent sent to the cloud stand-in, of the given kind.</summary>
        public IEnumerable<JObject> Sent(string kind) => ((JArray)Get("/operator/sent")).Cast<JObject>().Where(e => (string)e["kind"] == kind);

        public void Set(object state) => _http.PostAsync(BaseUri + "/operator/set", new StringContent(JObject.FromObject(state).ToString(), Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();

        public JToken Get(string path)
        {
            try { return JToken.Parse(_http.GetStringAsync(BaseUri + path).Result); }
            catch (AggregateException) { return null; }
        }

        public JObject Model() => JObject.Parse(File.ReadAllText(ModelFile));

        public static void WaitFor(Func<bool> condition, int seconds)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > until)
                    throw new TimeoutException("Condition not met in " + seconds + " s");
                Thread.Sleep(250);
            }
        }

        public Process Run(string program, string arguments)
        {
            bool managed = program.EndsWith(".exe");
            var info = new ProcessStartInfo(managed ? "mono" : program, managed ? $"\"{program}\" {arguments}" : arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = managed ? Path.GetDirectoryName(program) : Folder,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (var pair in Environment)
                info.EnvironmentVariables[pair.Key] = pair.Value;
            var process = Process.Start(info);
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        public void Dispose()
        {
            foreach (var process in new[] { _agent, _cloud })
            {
                if (process != null && !process.HasExited)
                    process.Kill();
            }
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Security.slnx")))
                dir = dir.Parent;
            return dir.FullName;
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
