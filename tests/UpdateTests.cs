using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CalnoTra.Launcher.Tests
{
    public sealed class UpdateTests : IDisposable
    {
        private const string ManifestUrl = "https://game.example/portal/launcher-update.json";
        /// <summary>
        /// Must equal the address ParseAndVerify builds from version 1.3.0, or the manifest is
        /// refused.
        /// </summary>
        private const string PackageUrl = "https://calnotra.example/downloads/calnotra-launcher-1.3.0.exe";
        private readonly string root = Path.Combine(Path.GetTempPath(), "calnotra-update-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Created for each instance and disposed in Dispose. Its public half, as XML, is the key
        /// the manifest is verified against.
        /// </summary>
        private readonly RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048);
        private readonly Served served = new Served();
        private readonly byte[] package;

        private string Cache { get { return Path.Combine(root, "launcher-updates"); } }
        private string Target { get { return Path.Combine(root, "app", "CalnoTraLauncher.exe"); } }

        public UpdateTests()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Target));
            File.WriteAllBytes(Target, Launcher("1.2.0.0"));
            package = Launcher("1.3.0.0");
            // An empty extra gives the six-key manifest that ParseAndVerify accepts.
            served.Files[ManifestUrl] = Encoding.UTF8.GetBytes(Manifest(key, ""));
            served.Files[PackageUrl] = package;
        }

        public void Dispose()
        {
            key.Dispose();
            try { Directory.Delete(root, true); } catch (IOException) { }
        }

        /// <summary>
        /// An assembly of the given version, padded past the manifest's 4096-byte minimum.
        /// </summary>
        private byte[] Launcher(string version)
        {
            // Each version is built in its own folder, since both versions are saved under the
            // same file name.
            string folder = Path.Combine(root, "build-" + version);
            Directory.CreateDirectory(folder);
            // AssemblyBuilderAccess.Save lets the dynamic assembly be written to disk as a real
            // file that AssemblyName.GetAssemblyName can read.
            AssemblyBuilder assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(
                new AssemblyName("CalnoTraLauncher") { Version = new Version(version) }, AssemblyBuilderAccess.Save, folder);
            ModuleBuilder module = assembly.DefineDynamicModule("CalnoTraLauncher", "CalnoTraLauncher.exe");
            module.DefineInitializedData("Padding", new byte[6000], FieldAttributes.Public);
            module.CreateGlobalFunctions();
            assembly.Save("CalnoTraLauncher.exe");
            return File.ReadAllBytes(Path.Combine(folder, "CalnoTraLauncher.exe"));
        }

        /// <summary>
        /// The manifest for version 1.3.0 and the test's package, signed by the given key over
        /// the text UpdateManifest.ParseAndVerify rebuilds; extra is added to the JSON as is.
        /// </summary>
        private string Manifest(RSACryptoServiceProvider signer, string extra)
        {
            string digest;
            using (SHA256 hash = SHA256.Create())
                digest = BitConverter.ToString(hash.ComputeHash(package)).Replace("-", "").ToLowerInvariant();
            // Built the same way ParseAndVerify rebuilds its signed text, with the same header,
            // schema 1 and each value followed by a newline. Any difference in this text makes
            // verification fail.
            string canonical = "CalnoTraLauncherUpdate\n1\n1.3.0\n" + PackageUrl + "\n" + package.Length + "\n" + digest + "\n";
            // PKCS#1 v1.5 padding with SHA-256 is the scheme RSACryptoServiceProvider.VerifyData
            // checks when given the SHA-256 OID.
            string signature = Convert.ToBase64String(signer.SignData(Encoding.UTF8.GetBytes(canonical), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            // extra goes in before the closing brace, so passing ,"extra":1 adds a seventh key.
            return "{\"schema\":1,\"version\":\"1.3.0\",\"url\":\"" + PackageUrl + "\",\"bytes\":" + package.Length +
                ",\"sha256\":\"" + digest + "\",\"signature\":\"" + signature + "\"" + extra + "}";
        }

        private static Process Exit(int code)
        {
            // Starts a shell that exits at once with the given code, giving a real Process with a
            // known exit code.
            return Process.Start(new ProcessStartInfo("/bin/sh", "-c \"exit " + code + "\"") { UseShellExecute = false });
        }

        private async Task<UpdatePlan> Prepared()
        {
            using (UpdateClient client = new UpdateClient(new HttpClient(served), key.ToXmlString(false)))
            {
                UpdateManifest release = await client.CheckAsync(CancellationToken.None);
                // App.CurrentVersion must be below 1.3.0 for the rest of the flow to proceed.
                Assert.True(release.IsNewerThan(App.CurrentVersion));
                string downloaded = await client.DownloadAsync(release, Cache, null, CancellationToken.None);
                // The parent launcher has already exited, so Apply does not wait for it.
                int parent;
                using (Process exited = Exit(0))
                {
                    exited.WaitForExit();
                    parent = exited.Id;
                }
                // The plan carries the chosen language and display, which the apply test later
                // finds in the restart arguments.
                UpdatePlan plan = UpdateApply.Prepare(Target, downloaded, release, parent, "pt-BR", "fullscreen", Cache);
                // Reading the plan back with the public key makes the tests use the plan as loaded
                // from its file rather than the object Prepare returned.
                return UpdatePlan.Read(plan.File, key.ToXmlString(false), Cache);
            }
        }

        [Fact]
        public async Task AnUpdateIsCheckedDownloadedPreparedAndApplied()
        {
            UpdatePlan plan = await Prepared();
            ProcessStartInfo started = null;

            // A new GUID in the Local\ name keeps runs from sharing one named object. The start
            // delegate records what it is given and returns a process that exits with 0.
            UpdateApply.Apply(plan, TimeSpan.FromSeconds(5), @"Local\CalnoTraTest-" + Guid.NewGuid().ToString("N"),
                info => { started = info; return Exit(0); });

            Assert.Equal(package, File.ReadAllBytes(Target));
            Assert.Equal(Target, started.FileName);
            Assert.Equal("--lang=pt-BR --display=fullscreen", started.Arguments);
            // The staged file is expected to be gone after a successful apply.
            Assert.False(File.Exists(plan.Stage));
        }

        [Fact]
        public async Task ALauncherThatFailsToOpenIsRolledBack()
        {
            byte[] previous = File.ReadAllBytes(Target);
            UpdatePlan plan = await Prepared();

            // A relaunch that exits with code 3 must make Apply throw and put the previous bytes
            // back.
            Assert.Throws<InvalidOperationException>(() => UpdateApply.Apply(plan, TimeSpan.FromSeconds(5),
                @"Local\CalnoTraTest-" + Guid.NewGuid().ToString("N"), info => Exit(3)));

            Assert.Equal(previous, File.ReadAllBytes(Target));
        }

        [Fact]
        public void AManifestWithAnotherSignatureOrASeventhKeyIsRefused()
        {
            using (RSACryptoServiceProvider other = new RSACryptoServiceProvider(2048))
            {
                Assert.Throws<InvalidDataException>(() => UpdateManifest.ParseAndVerify(Manifest(other, ""), key.ToXmlString(false)));
            }
            // Signed with the right key but carrying a seventh key, the manifest is still refused
            // by the key count despite its valid signature.
            Assert.Throws<InvalidDataException>(() => UpdateManifest.ParseAndVerify(Manifest(key, ",\"extra\":1"), key.ToXmlString(false)));
        }

        [Fact]
        public async Task ADownloadThatDoesNotMatchItsHashLeavesNoFile()
        {
            byte[] changed = (byte[])package.Clone();
            // Changing the last byte keeps the length right, so only the hash check can catch it.
            changed[changed.Length - 1] ^= 0xFF;
            served.Files[PackageUrl] = changed;
            using (UpdateClient client = new UpdateClient(new HttpClient(served), key.ToXmlString(false)))
            {
                UpdateManifest release = await client.CheckAsync(CancellationToken.None);
                await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadAsync(release, Cache, null, CancellationToken.None));
            }
            // GetFiles needs the cache folder to exist, so the folder is expected to remain while
            // the failed download file is deleted.
            Assert.Empty(Directory.GetFiles(Cache));
        }

        [Fact]
        public void TheHelperRefusesAnyOtherArguments()
        {
            // A missing plan path and an unknown switch both return exit code 1.
            Assert.Equal(1, UpdateApply.Run(new[] { "--apply-update" }));
            Assert.Equal(1, UpdateApply.Run(new[] { "--update", "plan.json" }));
        }
    }
}
