/*
 * Gives the test classes of the "servidor" collection one local ReleaseServer, a temporary root
 * folder and helpers. The constructor finds a free loopback port by binding a TcpListener to port
 * 0 and reading the port the system chose. It then releases that port, points ALNETRO_API at it
 * and serves Root/api from there. Tests shape the single release folder through Release, get a
 * fresh install folder from NewFolder, and run Updater through Update, which blocks via Wait.
 * Dispose stops the server and deletes everything under Root.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using GitHubReleases;
using Xunit;

namespace AlneTro.Tests
{
    /// <summary>
    /// Um servidor substituto do GitHub para a execucao inteira, numa porta
    /// livre de 127.0.0.1; ALNETRO_API e definida antes de Config ser lido.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        /// <summary>
        /// A new GUID in "N" form, 32 hex digits, keeps each run's root apart from others in the
        /// temp folder.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "alnetro-" + Guid.NewGuid().ToString("N"));
        public readonly ReleaseServer Server;

        public ServerFixture()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            // The probe only serves to learn a free port number; it is stopped so that the
            // HttpListener can take that port.
            probe.Stop();
            Environment.SetEnvironmentVariable("ALNETRO_API", "http://127.0.0.1:" + port);
            Server = new ReleaseServer(Path.Combine(Root, "api"), port);
            Server.Start();
        }

        public void Dispose()
        {
            Server.Stop();
            Directory.Delete(Root, true);
        }

        // Pasta da release Config.Owner/Repo/Tag, vazia (exists) ou removida.
        public string Release(bool exists)
        {
            string rel = Path.Combine(Root, "api", Config.Owner, Config.Repo, Config.Tag);
            // Deleting first means every call starts from an empty folder, so files a previous
            // test published do not linger. With exists false, the folder is gone and the server
            // answers 404 for this release.
            if (Directory.Exists(rel)) Directory.Delete(rel, true);
            if (exists) Directory.CreateDirectory(rel);
            return rel;
        }

        public string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;
        }

        internal Updater Update(string dir)
        {
            Updater u = new Updater(dir);
            u.Start();
            // Returns only once Done or Failed is set; if neither happens within 30 s, Wait's
            // assertion fails the test.
            Wait(delegate { return u.Done || u.Failed; });
            return u;
        }

        // Espera a condicao (ate 30 s) processando as mensagens das janelas.
        public static void Wait(Func<bool> condition)
        {
            DateTime limit = DateTime.UtcNow.AddSeconds(30);
            while (!condition() && DateTime.UtcNow < limit)
            {
                // DoEvents lets this thread's window messages, such as a MainForm's timer ticks,
                // run while the test waits on the same thread.
                Application.DoEvents();
                Thread.Sleep(20);
            }
            // The condition is tested once more after the loop, so a timeout fails the test here.
            Assert.True(condition());
        }

        public static void Write(string dir, string name, string text)
        {
            File.WriteAllText(Path.Combine(dir, name), text);
        }

        public static string Read(string dir, string name)
        {
            return File.ReadAllText(Path.Combine(dir, name));
        }
    }

    /// <summary>
    /// xUnit creates a single ServerFixture for every class marked [Collection("servidor")] and
    /// runs that collection's tests one after another. These tests need that because they share the
    /// server, its Digests flag and the release folder.
    /// </summary>
    [CollectionDefinition("servidor")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
