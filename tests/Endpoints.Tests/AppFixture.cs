/*
 * Starts the stubs program as a separate process over a temporary copy of stubs/his.json and waits
 * until it answers. It then boots the real application in memory, with its database, gateway, HIS
 * and sync hosts pointed at that process. As an xUnit collection fixture it is created once for
 * the "app" collection, so every test class there shares one server, one stubs process and one
 * database.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using Endpoints.Models;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Endpoints.Tests
{
    /// <summary>
    /// The program as it is started (the real Program and Startup) over MariaDB's nutricion_test database,
    /// with the stand-in of stubs/ serving a copy of stubs/his.json that the tests may change.
    /// </summary>
    public class AppFixture : IAsyncLifetime
    {
        public const string StandIn = "http://127.0.0.1:5091";
        /// <summary>
        /// Walks up from the test output folder to the first folder holding db/schema.sql. If no
        /// such folder exists, dir becomes null and the loop throws.
        /// </summary>
        public static readonly string Root = FindRoot();
        /// <summary>
        /// A unique temp path per fixture, so tests can rewrite the data without touching the
        /// checked-in file.
        /// </summary>
        public readonly string HisData = Path.Combine(Path.GetTempPath(), $"his-{Guid.NewGuid():N}.json");
        private readonly List<string> _standInLog = new();
        private Process _standIn;
        public WebApplicationFactory<Program> Factory { get; private set; }
        public HttpClient Client { get; private set; }

        public async Task InitializeAsync()
        {
            File.Copy(Path.Combine(Root, "stubs", "his.json"), HisData);
            // The stubs project must already be built in Debug for net10.0, and the process is
            // started from that output folder.
            var stubsOut = Path.Combine(Root, "stubs", "bin", "Debug", "net10.0");
            _standIn = Process.Start(new ProcessStartInfo("dotnet", $"Stubs.dll --urls {StandIn} --data {HisData}")
            {
                WorkingDirectory = stubsOut, RedirectStandardOutput = true, UseShellExecute = false
            });
            // Output lines arrive on a pool thread, so the list is locked here and in StandInLog.
            // The null that ends the stream is stored as an empty line.
            _standIn.OutputDataReceived += (_, e) => { lock (_standInLog) _standInLog.Add(e.Data ?? ""); };
            _standIn.BeginOutputReadLine();
            using (var probe = new HttpClient())
            {
                // Retries every 200 ms while i < 100; the 101st failure escapes the filter, so
                // startup gives up after about 20 s. A non-success status also counts as a
                // failure, because EnsureSuccessStatusCode throws HttpRequestException.
                for (int i = 0; ; i++)
                {
                    try { (await probe.GetAsync(StandIn + "/resetservervariables/probe")).EnsureSuccessStatusCode(); break; }
                    catch (HttpRequestException) when (i < 100) { await Task.Delay(200); }
                }
            }
            // The in-memory source is added after the application's own configuration, so these
            // values win. TEST_DB, when set, replaces the default connection string.
            Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
                builder.ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(new Dictionary<string, string>
                {
                    ["ConnectionStrings:DefaultConnection"] = Environment.GetEnvironmentVariable("TEST_DB")
                        ?? "Server=127.0.0.1;Database=nutricion_test;User=endpoints;Password=endpoints",
                    ["KrakenD:Host"] = StandIn + "/",
                    ["HIS:Host"] = StandIn + "/",
                    ["Sincronizacion:InternacionHost"] = StandIn,
                    ["Sincronizacion:AlergiasHost"] = StandIn,
                    ["Sincronizacion:OrdenesMedicasHost"] = StandIn,
                })));
            // Creating the client starts the test server and, with it, the hosted Sincronizacion
            // service.
            Client = Factory.CreateClient();
        }

        public Task DisposeAsync()
        {
            // The host is stopped before the process is killed, so the sync service stops calling
            // the stubs first.
            Factory?.Dispose();
            if (_standIn is { HasExited: false }) _standIn.Kill();
            File.Delete(HisData);
            return Task.CompletedTask;
        }

        /// <summary>What the stand-in has printed so far.</summary>
        public string StandInLog()
        {
            lock (_standInLog) return string.Join("\n", _standInLog);
        }

        public T Db<T>(Func<DBContext, T> query)
        {
            // A fresh scope per call gives each query its own DBContext; returned entities are no
            // longer tracked once the scope ends.
            using var scope = Factory.Services.CreateScope();
            return query(scope.ServiceProvider.GetRequiredService<DBContext>());
        }

        /// <summary>Adds a user that logs in with idExterno and password as token.</summary>
        public Usuario AddUser(string idExterno, string password)
        {
            return Db(db =>
            {
                // Deletes any earlier user with this idExterno directly in the database, so reruns
                // against the same database start from a clean state.
                db.ntrcn_usuarios.Where(u => u.idExterno == idExterno).ExecuteDelete();
                var user = new Usuario { idRol = 2, idExterno = idExterno, nombre = "Usuario " + idExterno, numeroDocumento = "1",
                    fechaNacimiento = new DateTime(1980, 1, 1), genero = "F", token = password, activo = 1,
                    fechaCreacion = DateTime.Now, fechaModificacion = DateTime.Now };
                db.ntrcn_usuarios.Add(user);
                db.SaveChanges();
                return user;
            });
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "db", "schema.sql"))) dir = dir.Parent;
            return dir.FullName;
        }
    }

    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppFixture> { }
}
