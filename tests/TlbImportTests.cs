/*
 * Exercises TlbImport's entry point and its CreateCOMWrapper method, each test inside a new
 * temporary folder made the current directory. That folder can hold a freshly generated
 * KeyPair.snk and a small text file named RtComTestServer.dll. A trace listener collects Trace
 * output, so tests can assert on reported messages as well as on whether TMSCOMSERVERLib.dll was
 * written. Dispose undoes the directory, variable and listener changes after each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using TlbImporter;
using Xunit;

namespace TlbImporter.Tests
{
    // One class: the tests change the process's current directory and environment.
    public class TlbImportTests : IDisposable
    {
        private readonly string startDirectory = Environment.CurrentDirectory;
        private readonly StringWriter trace = new StringWriter();
        private readonly TextWriterTraceListener listener;
        /// <summary>
        /// Holds the private key blob from the most recent EnterFolder call with withKey, so a test
        /// can compare it with the written assembly's public key.
        /// </summary>
        private byte[] key;

        public TlbImportTests()
        {
            listener = new TextWriterTraceListener(trace);
            Trace.Listeners.Add(listener);
        }

        /// <summary>
        /// xUnit builds one instance per test and calls Dispose after it, so each test starts from
        /// the original directory with RATL_RTHOME cleared.
        /// </summary>
        public void Dispose()
        {
            Trace.Listeners.Remove(listener);
            Environment.CurrentDirectory = startDirectory;
            Environment.SetEnvironmentVariable("RATL_RTHOME", null);
        }

        // A fresh folder as the current directory, so no test sees another's files.
        private string EnterFolder(bool withKey, bool withServer)
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            Environment.CurrentDirectory = folder;
            if (withKey)
            {
                // Passing true exports the private parameters as well, which the StrongNameKeyPair
                // in the signing test needs.
                key = new RSACryptoServiceProvider(1024).ExportCspBlob(true);
                File.WriteAllBytes("KeyPair.snk", key);
            }
            if (withServer)
                File.WriteAllText("RtComTestServer.dll", "server");
            return folder;
        }

        private static void AssertNoAssembly(string folder)
        {
            // The search covers subfolders, so an assembly written under "out" would also fail
            // this check.
            Assert.Empty(Directory.GetFiles(folder, "TMSCOMSERVERLib.dll", SearchOption.AllDirectories));
        }

        [Fact]
        public void MainConvertsTheServerIntoASignedAssembly()
        {
            string folder = EnterFolder(withKey: true, withServer: true);
            Environment.SetEnvironmentVariable("RATL_RTHOME", folder);

            TlbImport.Main(new string[0]);

            AssemblyName written = AssemblyName.GetAssemblyName(Path.Combine(folder, "TMSCOMSERVERLib.dll"));
            Assert.Equal(new Version(1, 0, 0, 0), written.Version);
            byte[] publicKey = new StrongNameKeyPair(key).PublicKey;
            Assert.Equal(publicKey, written.GetPublicKey());
        }

        [Fact]
        public void MainWithoutRtHomeConvertsNothing()
        {
            string folder = EnterFolder(withKey: true, withServer: true);

            TlbImport.Main(new string[0]);

            // Without RATL_RTHOME, Main does not throw; it names the missing variable in its trace
            // output.
            Assert.Contains("RATL_RTHOME", trace.ToString());
            AssertNoAssembly(folder);
        }

        [Fact]
        public void CreateCOMWrapperFailsWithoutLibraryKeyOrPlainTargetName()
        {
            string folder = EnterFolder(withKey: true, withServer: false);
            Assert.Equal(-1, TlbImport.CreateCOMWrapper(Path.Combine(folder, "RtComTestServer.dll"),
                "TMSCOMSERVERLib.dll", "1.0.0.0"));
            Assert.Contains("Could not find", trace.ToString());
            AssertNoAssembly(folder);

            folder = EnterFolder(withKey: false, withServer: true);
            // A missing KeyPair.snk surfaces as an exception rather than a -1 result.
            Assert.Throws<FileNotFoundException>(() => TlbImport.CreateCOMWrapper(
                Path.Combine(folder, "RtComTestServer.dll"), "TMSCOMSERVERLib.dll", "1.0.0.0"));
            AssertNoAssembly(folder);

            folder = EnterFolder(withKey: true, withServer: true);
            Directory.CreateDirectory("out");
            // The target name includes a folder, and this call returns -1 even though that folder
            // exists.
            Assert.Equal(-1, TlbImport.CreateCOMWrapper(Path.Combine(folder, "RtComTestServer.dll"),
                Path.Combine("out", "TMSCOMSERVERLib.dll"), "1.0.0.0"));
            Assert.Contains("Failed to create COM Wrapper", trace.ToString());
            AssertNoAssembly(folder);
        }
    }
}
