using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Backend.Tests.Support
{
    /// <summary>
    /// Starts the patch server stand-in (stubs/PatchServer) on a free port of 127.0.0.1 with its own
    /// patches folder and key, makes stand-in sites and patches with the stubs scripts, and runs
    /// PatchTool from its start as a process, pointed at the server, with stubs/bin on PATH and the
    /// kernel32 stand-in (stubs/kernel32, built here with gcc) on LD_LIBRARY_PATH.
    /// </summary>
    public sealed class PatchToolFixture : IDisposable
    {
        public readonly string Root = Directory.CreateTempSubdirectory("patchtool-").FullName;
        public readonly string Patches;
        public readonly string Url;
        private readonly string _publicKey;
        private readonly string _native;
        private readonly Process _server;
        public static readonly string Stubs = Path.Combine(TestDatabases.RepositoryRoot, "stubs");

        public PatchToolFixture()
        {
            Patches = Path.Combine(Root, "patches");
            var serverDir = Path.Combine(Root, "server");
            var key = Path.Combine(Root, "key.blob");
            _publicKey = Path.Combine(Root, "public.blob");
            Run("dotnet", "build", Path.Combine(Stubs, "PatchServer"), "-c", "Release", "-o", serverDir, "-nologo", "-v", "q");
            var server = Path.Combine(serverDir, "PatchServer.dll");
            // This run only writes the key files and exits. Run throws if it fails.
            Run("dotnet", server, "--key", key, "--public-key-out", _publicKey);
            _native = Directory.CreateDirectory(Path.Combine(Root, "native")).FullName;
            // Named kernel32.dll.so in its own folder, which PatchTool gets on LD_LIBRARY_PATH.
            Run("gcc", "-shared", "-fPIC", "-O2", "-o", Path.Combine(_native, "kernel32.dll.so"), Path.Combine(Stubs, "kernel32", "kernel32.c"));

            // Port 0 makes the system pick a free port. The listener stops at once so the server
            // can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = $"http://127.0.0.1:{port}";
            _server = Process.Start(Info("dotnet", server, "--port", port.ToString(), "--patches", Patches, "--key", key));
            using var client = new HttpClient();
            // Polls until the server answers, up to 100 retries 200 ms apart, about 20 seconds.
            // After that the AggregateException escapes and the fixture fails.
            for (int i = 0; ; i++)
            {
                try
                {
                    // Any HTTP response counts as ready, because the status code is not checked.
                    client.GetAsync(Url + "/api/patch/check?version=0").Result.Dispose();
                    break;
                }
                catch (AggregateException) when (i < 100)
                {
                    Thread.Sleep(200);
                }
            }
        }

        public string MakeSite(string name, string dbms = "mysql", string connection = "Server=127.0.0.1", string version = "26.200.0001", params string[] options)
        {
            var site = Path.Combine(Root, name);
            var args = new[] { Path.Combine(Stubs, "make-site.sh"), site, "--dbms", dbms, "--conn", connection, "--public-key", _publicKey, "--version", version };
            // Extra options go after the fixed arguments.
            Run("bash", Concat(args, options));
            return site;
        }

        /// <summary>
        /// specs are "SOURCE=RELATIVE/PATH" pairs; the sources are written from the given text. A
        /// path under "symbols/" goes into the patch's symbols archive instead (make-patch.sh --symbol).
        /// </summary>
        public string MakePatch(string displayVersion, params (string RelativePath, string Content)[] files)
        {
            var dir = Path.Combine(Patches, displayVersion);
            var sources = Path.Combine(Root, "sources", displayVersion);
            var args = new System.Collections.Generic.List<string> { Path.Combine(Stubs, "make-patch.sh"), dir, displayVersion };
            foreach (var (rel, content) in files)
            {
                var src = Path.Combine(sources, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(src));
                File.WriteAllText(src, content);
                // A relative path under symbols/ is passed with --symbol and gets no "=path"
                // mapping.
                if (rel.StartsWith("symbols/"))
                {
                    args.Add("--symbol");
                    args.Add(src);
                }
                else
                {
                    args.Add(src + "=" + rel);
                }
            }
            Run("bash", args.ToArray());
            return dir;
        }

        public (int ExitCode, string Output) PatchTool(params string[] args)
        {
            // The settings go right after the verb: the configuration's command-line reader takes an
            // argument that starts with "/" (a path here) as a key, and the next argument as its value.
            var info = Info("dotnet", Concat(new[] { Path.Combine(AppContext.BaseDirectory, "PatchTool.dll"), args[0] },
                new[] { "--ApplicationConfiguration:BaseUrl=" + Url, "--ApplicationConfiguration:BasePdbUrl=" + Url }, args[1..]));
            info.Environment["LD_LIBRARY_PATH"] = _native;
            using var process = Process.Start(info);
            // Both streams are read at once, so a full pipe cannot block the child before
            // WaitForExit returns.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            process.WaitForExit();
            return (process.ExitCode, output.Result + error.Result);
        }

        private static string[] Concat(params string[][] parts) => System.Linq.Enumerable.ToArray(System.Linq.Enumerable.SelectMany(parts, p => p));

        private static ProcessStartInfo Info(string file, params string[] args)
        {
            var info = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (var a in args)
            {
                info.ArgumentList.Add(a);
            }
            // Falls back to /root when HOME is unset.
            var home = Environment.GetEnvironmentVariable("HOME") ?? "/root";
            // stubs/bin comes first, so its commands shadow those on the system PATH.
            info.Environment["PATH"] = $"{Path.Combine(Stubs, "bin")}:{home}/.dotnet/tools:{Environment.GetEnvironmentVariable("PATH")}";
            return info;
        }

        private static void Run(string file, params string[] args)
        {
            using var process = Process.Start(Info(file, args));
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                // Output and errors go into the message so a failed step shows its cause.
                throw new InvalidOperationException($"{file} {string.Join(" ", args)} failed: {output.Result}{error.Result}");
            }
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree of the server.
            _server.Kill(true);
            _server.Dispose();
        }
    }

    /// <summary>
    /// Tests in this collection share one fixture and do not run in parallel with each other.
    /// </summary>
    [CollectionDefinition("PatchTool")]
    public class PatchToolCollection : ICollectionFixture<PatchToolFixture>
    {
    }
}
