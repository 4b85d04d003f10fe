/*
 * Runs the built program end to end in a child dotnet process, one job per run, and checks what
 * the job leaves behind. Certificates and signing requests are read back with the .NET X509
 * classes, and a chain is built from a generated root. The checks cover subject alternative names,
 * the 228-byte header with both CRC-32 values in front of each key file, the exit code, the
 * printed text and the last log line. MakeRoot and MakeCsr run a first job whose output files a
 * later job or check then reads.
 */
using System.Diagnostics;
using System.IO.Hashing;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace QuaraTo.Tests
{
    /// <summary>
    /// Runs the built program as the README starts it, from the folder that holds cl32.dll,
    /// with its output files in a folder of its own. The logs land in that start folder, so
    /// these tests stay in one class and run one after another.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// xUnit makes a new instance of the class for every test, so each test writes into a fresh
        /// temporary folder and names such as Root or Server never collide across tests.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("quarato").FullName;

        static (int Code, string Output) Run(params string[] args)
        {
            // ArgumentList passes each argument as one unit, so a value with a space such as Test
            // Root reaches the program unsplit; standard output is read to its end before
            // WaitForExit, so a full pipe cannot hold the child up.
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
            start.ArgumentList.Add("QuaraTo.dll");
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            using Process process = Process.Start(start);
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        /// <summary>
        /// The log sits in the program's working folder, not in the test's folder, so only its last
        /// line, which the run just made wrote, is checked.
        /// </summary>
        static string LastLine(string log) => File.ReadLines(Path.Combine(AppContext.BaseDirectory, log)).Last();

        string MakeRoot()
        {
            // The output path is given without an extension; the job adds .crt and .p15 to it, and
            // the callers then read those files.
            Assert.Equal(0, Run("--caroot", "-o", Path.Combine(dir, "Root"), "-n", "Test Root", "-c", "US", "-g", "Test Org").Code);
            return Path.Combine(dir, "Root");
        }

        /// <summary>
        /// The 228-byte header, then the keyset as the stand-in wrote it.
        /// </summary>
        static void AssertHeader(string p15, int fileType)
        {
            // Offsets follow from 4 + 4 + 200 version bytes = 208 for fileVersion, then fileType
            // at 212, fileSize at 216, fileCrc at 220 and headerCrc at 224, ending at 228;
            // Crc32.Hash gives its bytes low byte first, as BitConverter writes the ints on a
            // little-endian machine.
            byte[] bytes = File.ReadAllBytes(p15);
            byte[] keyset = bytes[228..];
            Assert.Equal(fileType, BitConverter.ToInt32(bytes, 212));
            Assert.Equal(keyset.Length, BitConverter.ToInt32(bytes, 216));
            // fileCrc covers only the keyset bytes, while headerCrc covers the first 224 bytes,
            // which already hold fileCrc.
            Assert.Equal(Crc32.Hash(keyset), bytes[220..224]);
            Assert.Equal(Crc32.Hash(bytes[..224]), bytes[224..228]);
            Assert.StartsWith("Label: Private key", System.Text.Encoding.ASCII.GetString(keyset));
        }

        [Fact]
        public void CaRoot_WritesSelfSignedCaCertificate()
        {
            string root = MakeRoot();

            X509Certificate2 cert = X509CertificateLoader.LoadCertificateFromFile(root + ".crt");
            // The parts read from the common name down to the country, the reverse of the order in
            // which the stub encodes them.
            Assert.Equal("CN=Test Root, O=Test Org, C=US", cert.SubjectName.Name);
            Assert.Equal(cert.SubjectName.Name, cert.IssuerName.Name);
            Assert.True(cert.Extensions.OfType<X509BasicConstraintsExtension>().Single().CertificateAuthority);
            Assert.Contains("CA root cert and private key", LastLine("result.log"));
        }

        [Fact]
        public void SslCert_IsSignedByRootAndCarriesAltNames()
        {
            string root = MakeRoot();
            string server = Path.Combine(dir, "Server");

            // -e, -d, -i and -a each feed one kind of alternative name: mail, DNS, URI and IP
            // address.
            Assert.Equal(0, Run("--sslcert", "-o", server, "-r", root, "-n", "server.test", "-c", "DE",
                "-e", "admin@server.test", "-d", "www.server.test", "-i", "https://server.test/", "-a", "10.0.0.7").Code);

            X509Certificate2 cert = X509CertificateLoader.LoadCertificateFromFile(server + ".crt");
            X509Certificate2 rootCert = X509CertificateLoader.LoadCertificateFromFile(root + ".crt");
            Assert.Equal(rootCert.SubjectName.Name, cert.IssuerName.Name);
            X509Chain chain = new X509Chain();
            // Only the generated root is trusted and revocation is not checked, so the result of
            // Build depends on the server certificate leading to that root.
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(rootCert);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            Assert.True(chain.Build(cert));
            string altNames = cert.Extensions["2.5.29.17"].Format(false);
            foreach (string name in new[] { "admin@server.test", "www.server.test", "https://server.test/", "10.0.0.7" })
                Assert.Contains(name, altNames);
            AssertHeader(server + ".p15", 1);
        }

        [Fact]
        public void SslCert_WithRootThatIsNoKeyset_LogsFailureAndLeavesNoKeyFile()
        {
            // The file exists, so the parse-time -r check passes; the failure comes later, when
            // the file's text does not start with the keyset label line.
            File.WriteAllText(Path.Combine(dir, "Junk.p15"), "not a keyset");
            string server = Path.Combine(dir, "Server");

            // The exit code is not checked here; the outcome is read from result.log and from the
            // missing key file.
            Run("--sslcert", "-o", server, "-r", Path.Combine(dir, "Junk"), "-n", "server.test", "-c", "DE");

            Assert.False(File.Exists(server + ".p15"));
            Assert.Contains("could not be generated", LastLine("result.log"));
        }

        [Fact]
        public void SshKey_WritesKeysetBehindHeader()
        {
            Assert.Equal(0, Run("--sshkey", "-o", Path.Combine(dir, "Host")).Code);

            AssertHeader(Path.Combine(dir, "Host.p15"), 3);
        }

        string MakeCsr()
        {
            string csr = Path.Combine(dir, "Req");
            Assert.Equal(0, Run("--csr", "-o", csr, "-n", "req.test", "-c", "GB", "-l", "London", "-d", "req.test", "-a", "192.0.2.1").Code);
            return csr;
        }

        [Fact]
        public void Csr_IsSignedRequestWithNamesAndAltNames()
        {
            string csr = MakeCsr();

            // Loading checks the request's signature.
            CertificateRequest request = CertificateRequest.LoadSigningRequestPem(File.ReadAllText(csr + ".csr"),
                HashAlgorithmName.SHA256, CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions);
            Assert.Equal("CN=req.test, L=London, C=GB", request.SubjectName.Name);
            X509SubjectAlternativeNameExtension altNames = request.CertificateExtensions.OfType<X509SubjectAlternativeNameExtension>().Single();
            Assert.Equal("req.test", altNames.EnumerateDnsNames().Single());
            Assert.Equal("192.0.2.1", altNames.EnumerateIPAddresses().Single().ToString());
            // The request's key file is checked from its first byte with no header in front,
            // unlike the key files of the other jobs.
            Assert.StartsWith("Label: Private key", File.ReadAllText(csr + ".p15"));
        }

        [Fact]
        public void Import_AddsCertificateSignedFromCsrBehindHeader()
        {
            string csr = MakeCsr();
            CertificateRequest request = CertificateRequest.LoadSigningRequestPem(File.ReadAllText(csr + ".csr"),
                HashAlgorithmName.SHA256, CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions);
            using RSA caKey = RSA.Create(2048);
            // Any issuer key works for the import; the issuer name Test Signer is what the program
            // prints back as the common name.
            X509Certificate2 signed = request.Create(new X500DistinguishedName("CN=Test Signer"),
                X509SignatureGenerator.CreateForRSA(caKey, RSASignaturePadding.Pkcs1), DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(30), new byte[] { 1, 2 });
            File.WriteAllBytes(Path.Combine(dir, "signed.crt"), signed.RawData);
            string output = Path.Combine(dir, "Imported");

            (int code, string text) = Run("--import", "-o", output, "-s", Path.Combine(dir, "signed.crt"), "-p", csr);

            Assert.Equal(0, code);
            Assert.Contains("Common Name: Test Signer", text);
            AssertHeader(output + ".p15", 1);
            // PEM wraps base64 at 64 characters, so the first 60 characters of the certificate's
            // base64 lie whole on the first line of its block in the key file.
            Assert.Contains(Convert.ToBase64String(signed.RawData)[..60], File.ReadAllText(output + ".p15"));
        }

        [Fact]
        public void BadValue_ExitsWithUsageAndLogsError()
        {
            (int code, string text) = Run("--caroot", "-o", Path.Combine(dir, "Root"), "-n", "Test Root", "-c", "GBR");

            Assert.Equal(1, code);
            Assert.Contains("Usage:", text);
            Assert.Contains("Country parameter has been entered incorrectly", LastLine("error.log"));
            Assert.False(File.Exists(Path.Combine(dir, "Root.p15")));
        }
    }
}
