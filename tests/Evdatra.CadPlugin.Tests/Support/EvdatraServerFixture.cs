/*
 * Boots the server build from the checkout as a child dotnet process and blocks until it answers
 * HTTP. It then gives tests its base URL, a releases folder for the run, and helpers that log in
 * and create data through the plugin's client. The constructor walks up from the test output to
 * the solution folder and reuses the output's build configuration to find the server DLL. It then
 * picks a port, starts the process and polls it. CreateAssemblyAsync needs a client already
 * returned by LoginAsync, and Dispose kills the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Evdatra.CadPlugin.Core.Contracts;
using Evdatra.CadPlugin.Core.Domain;
using Evdatra.CadPlugin.Core.Integration;
using Xunit;

namespace Evdatra.CadPlugin.Tests.Support
{
    /// <summary>
    /// Starts the already built stand-in server (stubs/EvdatraServer) once for the tests of the
    /// collection on a free 127.0.0.1 port, with a releases folder of its own and access tokens that
    /// expire after TokenLifetimeSeconds, and stops it at the end.
    /// </summary>
    public sealed class EvdatraServerFixture : IDisposable
    {
        public const string ProjectCode = "KRN-2024";
        /// <summary>
        /// Passed to the server as --token-lifetime-seconds, so a token from LoginAsync lapses two
        /// seconds after it is issued.
        /// </summary>
        public const int TokenLifetimeSeconds = 2;

        private readonly Process _process;

        public EvdatraServerFixture()
        {
            var binDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
            // The folder above the output folder names the build configuration: a base of
            // .../bin/Release/x/ is trimmed to .../bin/Release/x, whose parent is Release, so the
            // server is looked for in its own bin/Release.
            var configuration = new DirectoryInfo(binDir).Parent.Name;
            var repo = new DirectoryInfo(binDir);
            // Climbs one folder at a time; reaching the file system root throws instead of
            // looping.
            while (!File.Exists(Path.Combine(repo.FullName, "Evdatra.CadPlugin.sln")))
            {
                repo = repo.Parent ?? throw new InvalidOperationException("Evdatra.CadPlugin.sln not found above " + binDir);
            }

            var serverDir = Path.Combine(repo.FullName, "stubs", "EvdatraServer");
            var dll = Path.Combine(serverDir, "bin", configuration, "net10.0", "EvdatraServer.dll");
            // Fails early with the expected path when the server was not built for this
            // configuration.
            if (!File.Exists(dll))
            {
                throw new FileNotFoundException("Build the solution first: the stand-in server is missing.", dll);
            }

            // Port 0 lets the OS pick a free loopback port; the listener stops at once so the
            // server can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            BaseUrl = "http://127.0.0.1:" + port;
            ReleasesRoot = TestEnvironment.NewFolder();
            // Paths are quoted because the checkout or temporary folder may contain spaces.
            _process = Process.Start(new ProcessStartInfo("dotnet",
                "\"" + dll + "\" --urls " + BaseUrl + " --seed \"" + Path.Combine(serverDir, "seed.json") + "\" --releases \"" + ReleasesRoot +
                "\" --token-lifetime-seconds " + TokenLifetimeSeconds)
            {
                UseShellExecute = false
            });

            using (var http = new HttpClient())
            {
                // Polls every 200 ms and retries up to 150 failures, about 30 s. After that, or
                // once the process has exited, the HttpRequestException passes the filter and the
                // constructor throws.
                for (var attempt = 0; ; attempt++)
                {
                    try
                    {
                        // Any response, even an error status, counts as up, since GetAsync throws
                        // on a failed connection, not on a status code.
                        http.GetAsync(BaseUrl + "/releases/").GetAwaiter().GetResult().Dispose();
                        break;
                    }
                    catch (HttpRequestException) when (attempt < 150 && !_process.HasExited)
                    {
                        Thread.Sleep(200);
                    }
                }
            }
        }

        public string BaseUrl { get; }

        public string ReleasesRoot { get; }

        /// <summary>
        /// Each call gets a new workspace folder, so settings objects never share local files.
        /// </summary>
        public PluginSettings NewSettings()
        {
            return new PluginSettings { ApiBaseUrl = BaseUrl, ProjectCode = ProjectCode, WorkspaceRoot = TestEnvironment.NewFolder() };
        }

        /// <summary>
        /// Each call logs in on a new API client, giving the caller a session of its own.
        /// </summary>
        public async Task<EvdatraCadClient> LoginAsync()
        {
            var api = new EvdatraApiClient(BaseUrl);
            await api.LoginAsync("designer", "designer123");
            return new EvdatraCadClient(api);
        }

        /// <summary>
        /// Registers an assembly with two parts under it in the project, syncs its direct BOM and
        /// uploads a model file of each; returns the assembly first.
        /// </summary>
        public async Task<CadNodeRegisterResponse[]> CreateAssemblyAsync(EvdatraCadClient cad)
        {
            // The assembly is registered first because each part names it as parent.
            var assembly = await RegisterAsync(cad, "assembly", "Тележка", null);
            var nodes = new[] { assembly, await RegisterAsync(cad, "part", "Ось", assembly), await RegisterAsync(cad, "part", "Колесо", assembly) };
            // Adds the two parts as direct children with quantities 2 and 4; BomHash is a new GUID
            // on every call.
            await cad.SyncDirectBomAsync(new CadSyncRequest
            {
                ProjectCode = ProjectCode,
                ParentProductId = assembly.ProductId,
                ParentVariantId = assembly.VariantId,
                BomHash = Guid.NewGuid().ToString("N"),
                Children =
                {
                    new CadDirectBomChild { ProductId = nodes[1].ProductId, VariantId = nodes[1].VariantId, Quantity = 2 },
                    new CadDirectBomChild { ProductId = nodes[2].ProductId, VariantId = nodes[2].VariantId, Quantity = 4 }
                }
            });

            var folder = TestEnvironment.NewFolder();
            foreach (var node in nodes)
            {
                var path = Path.Combine(folder, node.CanonicalFileName);
                File.WriteAllText(path, "model of " + node.Code);
                // The upload must carry the lock token, so the variant lock is taken first and
                // released after, leaving the nodes unlocked.
                var lockInfo = await cad.AcquireLockAsync(new CadLockRequest { ProductId = node.ProductId, VariantId = node.VariantId, Scope = "variant" });
                await cad.UploadStreamAsync(new CadUploadStreamRequest
                {
                    ProductId = node.ProductId,
                    VariantId = node.VariantId,
                    OriginalName = node.CanonicalFileName,
                    LockToken = lockInfo.LockToken,
                    ChecksumSha256 = PluginUpdateService.ComputeSha256(path)
                }, path);
                await cad.ReleaseLockAsync(lockInfo.LockId, "test upload");
            }

            return nodes;
        }

        /// <summary>
        /// A null parent sends a null ParentProductId and an empty ParentCode, as for the assembly;
        /// LocalUid is a new 32-digit GUID per call.
        /// </summary>
        private static Task<CadNodeRegisterResponse> RegisterAsync(EvdatraCadClient cad, string documentType, string name, CadNodeRegisterResponse parent)
        {
            return cad.RegisterNodeAsync(new CadNodeRegisterRequest
            {
                ProjectCode = ProjectCode,
                LocalUid = Guid.NewGuid().ToString("N"),
                DocumentType = documentType,
                ProductName = name,
                CreationContext = "first_save",
                ParentProductId = parent?.ProductId,
                ParentCode = parent?.Code ?? string.Empty,
                DesignationGroupSegment = "1100"
            });
        }

        /// <summary>
        /// Kill throws InvalidOperationException when the process has already exited, and that is
        /// ignored; the 5 s wait keeps teardown bounded.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _process.Kill();
                _process.WaitForExit(5000);
            }
            catch (InvalidOperationException)
            {
            }

            _process.Dispose();
        }
    }

    /// <summary>
    /// xUnit builds one EvdatraServerFixture for all test classes tagged with this name and
    /// disposes it after the last of them.
    /// </summary>
    [CollectionDefinition(Name)]
    public sealed class EvdatraServerCollection : ICollectionFixture<EvdatraServerFixture>
    {
        public const string Name = "EVDATRA server";
    }
}
