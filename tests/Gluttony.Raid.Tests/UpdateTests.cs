/*
 * Drives the raid client's update flow end to end and checks its manifest validation rules. Serve
 * starts a local HTTP listener on a free loopback port that serves a manifest and a package, and
 * returns a host-map string that sends the manifest's download host to that listener. Each UI test
 * first deletes any cached package, starts the game with that map, then advances frames through
 * WaitFor until the expected on-screen text appears before clicking. The rule test changes one
 * field of a valid manifest at a time.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

namespace Gluttony.Raid.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// 300,000 ASCII characters encode to exactly 300,000 bytes, so Package.Length is the size
        /// the manifests declare.
        /// </summary>
        static readonly byte[] Package = Encoding.UTF8.GetBytes(new string('u', 300_000));
        /// <summary>
        /// Lower-case hex SHA-256 of 64 characters; the rule test also checks that upper case is
        /// accepted.
        /// </summary>
        static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        static string PackagePath => Path.Combine(Application.temporaryCachePath, "updates", "AlneTix.zip");
        /// <summary>
        /// The url host downloads.example is the one Serve maps to the local listener; the tests
        /// vary only the hash and the size.
        /// </summary>
        static RaidUpdateManifest Manifest(string sha256, long size) => new RaidUpdateManifest { schema = 1, build = 3, version = "1.1",
            url = "https://downloads.example/releases/AlneTix-1.1.zip", size = size, sha256 = sha256 };

        /// <summary>Serves the manifest at /updates/windows.json and the package at /releases/ on 127.0.0.1; returns the RAID_HOST_MAP setting.</summary>
        static string Serve(RaidUpdateManifest manifest, byte[] package, out HttpListener server)
        {
            // Binding port 0 lets the OS choose a free port, and the probe is stopped so
            // HttpListener can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            var listener = server = new HttpListener(); listener.Prefixes.Add("http://127.0.0.1:" + port + "/"); listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    // GetContextAsync throws once the listener is disposed at the end of a test's
                    // using block, which ends this loop.
                    HttpListenerContext context; try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                    var path = context.Request.Url.AbsolutePath;
                    // Any path under /releases/ gets the package, so the file name in the url is
                    // not checked here; every other path gets a 404 with an empty body.
                    var body = path == "/updates/windows.json" ? Encoding.UTF8.GetBytes(JsonUtility.ToJson(manifest)) : path.StartsWith("/releases/") ? package : null;
                    context.Response.StatusCode = body == null ? 404 : 200;
                    try { if (body != null) context.Response.OutputStream.Write(body); context.Response.Close(); } catch (Exception) { }
                }
            });
            return "downloads.example=http://127.0.0.1:" + port;
        }

        static void WaitFor(string text)
        {
            // At most 1,800 frames (60 × 30), stopping early once the text is shown.
            for (int frame = 0; frame < 60 * 30 && !Game.Shows(text); frame++) Game.Frame();
            Assert.True(Game.Shows(text), "«" + text + "» not shown:\n" + Gluttony.Raid.Player.Program.Screen());
        }

        [Fact]
        public void NewerManifestIsOfferedDownloadedVerifiedAndItsInstallRefusedOffWindows()
        {
            // Removes any leftover file so the byte comparison below reflects this download only.
            if (File.Exists(PackagePath)) File.Delete(PackagePath);
            var hosts = Serve(Manifest(Hash(Package), Package.Length), Package, out var server);
            using (server)
            {
                Game.Start(hosts: hosts);
                WaitFor("Доступна версия 1.1");
                Game.Click("Скачать обновление");
                WaitFor("Обновление загружено и проверено");
                Assert.Equal(Package, File.ReadAllBytes(PackagePath));
                Game.Click("Установить обновление"); Game.Frame();
                Assert.True(Game.Shows("Не удалось открыть установку. Попробуйте ещё раз."));
            }
        }

        [Fact]
        public void PackageWithAnotherHashOrMoreBytesIsRejectedAndRemoved()
        {
            // Two bad manifests: the hash of a single byte with the right size, and the right hash
            // with a declared size one byte smaller than what the server sends.
            foreach (var manifest in new[] { Manifest(Hash(new byte[] { 1 }), Package.Length), Manifest(Hash(Package), Package.Length - 1) })
            {
                if (File.Exists(PackagePath)) File.Delete(PackagePath);
                var hosts = Serve(manifest, Package, out var server);
                using (server)
                {
                    Game.Start(hosts: hosts);
                    WaitFor("Скачать обновление");
                    Game.Click("Скачать обновление");
                    WaitFor("Не удалось загрузить или проверить файл");
                    // Neither the final file nor its ".part" download file may remain.
                    Assert.False(File.Exists(PackagePath) || File.Exists(PackagePath + ".part"));
                    Assert.True(Game.Shows("Скачать обновление") && !Game.Shows("Установить обновление"));
                }
            }
        }

        [Fact]
        public void ManifestRulesCheckSchemaSizeHashHostAndPath()
        {
            string hash = Hash(Package);
            Assert.True(RaidUpdates.Valid(Manifest(hash, 1)));
            // Upper-case hex and a size of exactly MaximumPackage are both valid, so the size
            // limit is inclusive.
            Assert.True(RaidUpdates.Valid(Manifest(hash.ToUpperInvariant(), RaidUpdates.MaximumPackage)));
            // Cases: a wrong schema, size zero or one over the limit, a 63-character hash, a
            // non-hex character, a null hash, another host, plain http, an explicit port, user
            // info, a path outside /releases/, and a relative url.
            var broken = new Action<RaidUpdateManifest>[]
            {
                m => m.schema = 2, m => m.size = 0, m => m.size = RaidUpdates.MaximumPackage + 1,
                m => m.sha256 = hash.Substring(1), m => m.sha256 = "g" + hash.Substring(1), m => m.sha256 = null,
                m => m.url = "https://other.example/releases/AlneTix.zip", m => m.url = "http://downloads.example/releases/AlneTix.zip",
                m => m.url = "https://downloads.example:8443/releases/AlneTix.zip", m => m.url = "https://user@downloads.example/releases/AlneTix.zip",
                m => m.url = "https://downloads.example/updates/AlneTix.zip", m => m.url = "/releases/AlneTix.zip",
            };
            // Each change is applied to a fresh valid manifest, so exactly one rule is broken, and
            // the manifest's JSON is printed on failure.
            foreach (var breaks in broken) { var manifest = Manifest(hash, 1); breaks(manifest); Assert.False(RaidUpdates.Valid(manifest), JsonUtility.ToJson(manifest)); }
        }
    }
}
