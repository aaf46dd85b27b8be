/*
 * Tests recurring batch exports of type 13 and 14 end to end: each test seeds deliveries for a
 * fresh customer, runs the task through RecurringTaskTests.RunTask against the shared database
 * fixture, and then inspects the files the task leaves on the FTP server or in a temporary folder.
 * Every test instance works in its own GUID-named remote directory, created in the constructor, so
 * the single-file assertions see only that test's output. Download fetches a file and, for the PGP
 * case, decrypts it with keys from MakeKeys. AssertSignatures compares the zip entries with the
 * signature rows in the database and checks the rendered bitmaps.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Ionic.Zip;
using LordeVan.XStream.Library;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Xunit;

namespace XStream.Tests
{
    /// <summary>
    /// SynoLin (13) and generic delimited (14) batch exports as recurring tasks, onto the FTP server of
    /// stubs/servers.sh (127.0.0.1:2121, xstream/xstream) or into a folder.
    /// </summary>
    [Collection("Database")]
    public class BatchExportTests
    {
        private const string Signature = "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"120\" height=\"40\"><path d=\"M5 30 L40 5 L70 35 L115 10\" stroke=\"black\" stroke-width=\"3\" fill=\"none\" /></svg>";

        private readonly DatabaseFixture db;
        /// <summary>
        /// A new GUID per test instance keeps FTP listings, the local export folder and the
        /// downloaded file names apart from those of other tests.
        /// </summary>
        private readonly string remotePath = "batch-" + Guid.NewGuid().ToString("N");
        private readonly LordeVan.Utilities.General.FtpUtility ftp = new LordeVan.Utilities.General.FtpUtility("127.0.0.1:2121", "xstream", "xstream", true);

        public BatchExportTests(DatabaseFixture db)
        {
            this.db = db;
            db.Use();
            // The remote directory must exist before the task uploads into it; GetResponse throws
            // if the server refuses, so the test fails at construction.
            FtpWebRequest mkdir = (FtpWebRequest)WebRequest.Create("ftp://127.0.0.1:2121/" + remotePath);
            mkdir.Method = WebRequestMethods.Ftp.MakeDirectory;
            mkdir.Credentials = new NetworkCredential("xstream", "xstream");
            mkdir.GetResponse().Close();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SynoLinPutsThePodFileAndTheSignatureZipOnTheFtpServer(bool usePgp)
        {
            // The four deliveries have a valid SVG, an empty signature string, a broken SVG and no
            // signature row at all; the test expects only the first and third to count as signed.
            string cust = Deliveries("TRK-31", "Ann", Signature, "TRK-32", "Bob", "", "TRK-33", "Cy", "<svg broken", "TRK-34", "Di", null);
            string keys = usePgp ? MakeKeys() : null;

            // Settings drops null values, so without PGP no KeyFileName key is sent at all.
            RunTask(13, Settings(("FtpAddress", "127.0.0.1:2121"), ("RemotePath", remotePath), ("Login", "xstream"), ("Password", "xstream"),
                ("CustID", cust), ("UsePGP", usePgp ? "yes" : "no"), ("KeyFileName", usePgp ? Path.Combine(keys, "pub.asc").TrimStart('/') : null)));

            string suffix = usePgp ? ".pgp" : "";
            string pod = Assert.Single(ftp.GetFiles("POD*", remotePath));
            string zip = Assert.Single(ftp.GetFiles("SIGS*", remotePath));
            // The name must be POD, today's date as MM-dd-yy, a dash, eight capital letters and
            // .txt, plus .pgp when encrypted; the captured letters must reappear in the zip name.
            string code = Regex.Match(pod, @"^POD" + DateTime.Now.ToString("MM-dd-yy") + @"-([A-Z]{8})\.txt" + Regex.Escape(suffix) + "$").Groups[1].Value;
            Assert.NotEmpty(code);
            Assert.Equal("SIGS" + DateTime.Now.ToString("MM-dd-yy") + "-" + code + ".zip" + suffix, zip);

            // Signed deliveries only (RequireSigs defaults to 1); the broken SVG is left out of the zip.
            string[] lines = File.ReadAllLines(Download(pod, keys));
            // Lines are pipe-delimited with the tracking number first, so the first seven
            // characters of each line hold the tracking number and its pipe.
            Assert.Equal(new[] { "TRK-31|", "TRK-33|" }, lines.Select(l => l.Substring(0, 7)).ToArray());
            Assert.EndsWith("|Ann", lines[0]);
            AssertSignatures(Download(zip, keys), cust, "TRK-31");
        }

        [Theory]
        [InlineData("FTP", "5", 5)]
        [InlineData("FileSystem", "none", 8)]
        public void GenericDelimitedExportNamesItsCsvAndZipAfterTheDataField(string destination, string randomLength, int letters)
        {
            string cust = Deliveries("TRK-41", "Ann", Signature, "TRK-42", "Lee, Bob", null);
            // The folder is created and passed as FileSystemPath even for the FTP case, where the
            // task is expected not to use it.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), remotePath)).FullName;

            RunTask(14, Settings(("FtpAddress", "127.0.0.1:2121"), ("RemotePath", remotePath), ("Login", "xstream"), ("Password", "xstream"),
                ("CustID", cust), ("RequireSignatures", "no"), ("DataStoredProcedure", "spXS_GenericDeliveryExport"),
                ("SignatureStoredProcedure", "spXS_GenericDeliverySignatures"), ("DataFilenameFormat", "'POD_xxxx_'yyyyMMdd'.csv'"),
                ("RandomStringLength", randomLength), ("OutputFileNameDataField", "customer"), ("DestinationType", destination), ("FileSystemPath", folder)));

            Func<string, string[]> files = pattern => destination == "FTP" ? ftp.GetFiles(pattern, remotePath) : Directory.GetFiles(folder, pattern).Select(Path.GetFileName).ToArray();
            Func<string, string> fetch = name => destination == "FTP" ? Download(name, null) : Path.Combine(folder, name);
            string csv = Assert.Single(files("POD*"));
            // The xxxx in the format is expected to become the customer id taken from the data
            // field, with the random letters inserted just before .csv.
            Assert.Matches("^POD_" + cust + "_" + DateTime.Now.ToString("yyyyMMdd") + "[A-Z]{" + letters + @"}\.csv$", csv);
            // The zip is named by prefixing SIGS to the whole CSV name and appending .zip.
            Assert.Equal("SIGS" + csv + ".zip", Assert.Single(files("SIGS*")));

            // The data field names the file and is left out of the rows.
            string[] rows = File.ReadAllLines(fetch(csv));
            // RequireSignatures is "no", so the unsigned TRK-42 is exported too, giving two rows.
            Assert.Equal(2, rows.Length);
            Assert.Matches(@"^TRK-41,\d{4}-\d\d-\d\d \d\d:\d\d:\d\d,Ann$", rows[0]);
            Assert.StartsWith("TRK-42,", rows[1]);
            // A value containing a comma is written in double quotes.
            Assert.EndsWith(",\"Lee, Bob\"", rows[1]);
            AssertSignatures(fetch("SIGS" + csv + ".zip"), cust, "TRK-41");
        }

        [Fact]
        public void GenericDelimitedExportCallsASignatureProcedureWithoutCustIDBare()
        {
            string cust = Deliveries("TRK-51", "Ann", Signature);
            // The function takes no arguments and filters by this test's customer inside its body,
            // so the zip can hold only that customer's signatures.
            db.Execute("CREATE OR REPLACE FUNCTION spXS_TodaysSignatures() RETURNS TABLE (signature text, pkid numeric) LANGUAGE sql AS " +
                "$$ SELECT s.signature, s.pkid FROM tbldeliverysignature s JOIN tbldelivery d ON d.pkid = s.deliveryid WHERE d.custid = '" + cust + "' $$");

            RunTask(14, Settings(("FtpAddress", "127.0.0.1:2121"), ("RemotePath", remotePath), ("Login", "xstream"), ("Password", "xstream"),
                ("CustID", cust), ("DataStoredProcedure", "spXS_GenericDeliveryExport"), ("SignatureStoredProcedure", "spXS_TodaysSignatures"),
                ("DataFilenameFormat", "'sig'HHmmss'.csv'"), ("RandomStringLength", "0")));

            AssertSignatures(Download(Assert.Single(ftp.GetFiles("SIGS*", remotePath)), null), cust, "TRK-51");
        }

        /// <summary>
        /// A data file the FTP server does not take fails the task: its schedule stays, with the error.
        /// </summary>
        [Fact]
        public void GenericDelimitedExportFailureKeepsTheSchedule()
        {
            string cust = Deliveries("TRK-61", "Ann", Signature);

            // The "/none" subdirectory is never created, so the upload fails; the lower-level
            // RunTask is called directly because the shared helper would assert success.
            int schedule = RecurringTaskTests.RunTask(db, 14, null, Settings(("FtpAddress", "127.0.0.1:2121"), ("RemotePath", remotePath + "/none"),
                ("Login", "xstream"), ("Password", "xstream"), ("CustID", cust), ("DataStoredProcedure", "spXS_GenericDeliveryExport"), ("DataFilenameFormat", "'data.csv'")));

            Tuple<bool, string> outcome = RecurringTaskTests.Outcome(db, schedule);
            Assert.False(outcome.Item1);
            Assert.NotEmpty(outcome.Item2);
        }

        /// <summary>
        /// Today's deliveries of a new customer: (tracking number, POD, signature SVG or null) triples.
        /// </summary>
        private string Deliveries(params string[] values)
        {
            // A customer id of "C" and eight upper-case hex digits, new per call, keeps each
            // test's rows apart in the shared database.
            string cust = "C" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
            // Values are read in triples, so their count must be a multiple of three or the
            // indexing throws.
            for (int i = 0; i < values.Length; i += 3)
            {
                // The CTE inserts the delivery and passes its pkid on; a signature row is added
                // only when @p3 is not null, so an empty string still gets a row. The ::text cast
                // gives the parameter a type in that comparison.
                db.Execute("WITH d AS (INSERT INTO tbldelivery (custid, trackingnumber, pod) VALUES (@p0, @p1, @p2) RETURNING pkid) " +
                    "INSERT INTO tbldeliverysignature (deliveryid, signature) SELECT pkid, @p3 FROM d WHERE @p3::text IS NOT NULL", cust, values[i], values[i + 1], values[i + 2]);
            }
            return cust;
        }

        private static string[] Settings(params (string Key, string Value)[] settings)
        {
            // Flattens pairs into key, value, key, value, skipping pairs whose value is null; for
            // example (("A","1"),("B",null)) gives ["A","1"].
            return settings.Where(s => s.Value != null).SelectMany(s => new[] { s.Key, s.Value }).ToArray();
        }

        /// <summary>
        /// Adds the task with a due schedule and runs the row spGetPendingRecurringExports gives for it
        /// as the start's batch threads do; the schedule moves on only when the job reports success.
        /// </summary>
        private void RunTask(int exportType, string[] settings)
        {
            // Item1 of the outcome is true only when the job reported success.
            Assert.True(RecurringTaskTests.Outcome(db, RecurringTaskTests.RunTask(db, exportType, null, settings)).Item1);
        }

        /// <summary>
        /// Downloads a file to a temporary path; a .pgp file is decrypted with the keys in the folder.
        /// </summary>
        private string Download(string name, string keys)
        {
            // The local name is prefixed with the remote directory name so downloads from
            // different tests cannot collide.
            string file = Path.Combine(Path.GetTempPath(), remotePath + "-" + name);
            File.WriteAllBytes(file, ftp.DownloadFileToBytes(name, remotePath, false));
            if (keys == null)
            {
                return file;
            }
            // Before decrypting, the test checks that the first encrypted packet is integrity
            // protected.
            Assert.EndsWith(".pgp", name);
            using (Stream encrypted = File.OpenRead(file))
            {
                // The message carries a modification detection code.
                Assert.True(((PgpEncryptedDataList)new PgpObjectFactory(PgpUtilities.GetDecoderStream(encrypted)).NextPgpObject())[0].IsIntegrityProtected());
            }
            // The clear text is written beside the download with a .clear suffix, using the secret
            // key and its passphrase from MakeKeys.
            new EncryptDecryptUtility().Decrypt(file, Path.Combine(keys, "sec.asc"), "secret", file + ".clear");
            return file + ".clear";
        }

        /// <summary>
        /// The zip holds one BMP per signature of the named deliveries, named by PKID without ".00",
        /// each showing the dark stroke of the signature on white.
        /// </summary>
        private void AssertSignatures(string zipFile, string cust, params string[] trackingNumbers)
        {
            // The pkid is cast to integer before '.bmp' is appended, which gives the names without
            // the ".00" the zip entries must not carry.
            string[] expected = db.Query("SELECT s.pkid::integer || '.bmp' FROM tbldeliverysignature s JOIN tbldelivery d ON d.pkid = s.deliveryid " +
                "WHERE d.custid = @p0 AND d.trackingnumber = ANY(@p1) ORDER BY 1", cust, trackingNumbers).AsEnumerable().Select(r => (string)r[0]).ToArray();
            using (ZipFile zip = ZipFile.Read(zipFile))
            {
                Assert.Equal(expected, zip.Entries.Select(e => e.FileName).OrderBy(n => n).ToArray());
                foreach (ZipEntry entry in zip.Entries)
                {
                    MemoryStream bmp = new MemoryStream();
                    entry.Extract(bmp);
                    using (Bitmap image = new Bitmap(bmp))
                    {
                        // The bitmap must keep the SVG's 120 by 40 size; (2,2) lies in the blank
                        // margin and must be white.
                        Assert.Equal(new Size(120, 40), image.Size);
                        Assert.Equal(Color.White.ToArgb(), image.GetPixel(2, 2).ToArgb());
                        // (22,18) lies on the first stroke from (5,30) to (40,5): at x = 22 the
                        // line is at y = 30 - 25 * 17 / 35, about 17.9, so the pixel must be dark.
                        Assert.True(image.GetPixel(22, 18).GetBrightness() < 0.5f);
                    }
                }
            }
        }

        /// <summary>
        /// A new RSA OpenPGP key pair in a temporary folder: pub.asc, and sec.asc with passphrase "secret".
        /// </summary>
        private static string MakeKeys()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "keys-" + Guid.NewGuid().ToString("N"))).FullName;
            IAsymmetricCipherKeyPairGenerator generator = GeneratorUtilities.GetKeyPairGenerator("RSA");
            // Public exponent 65537, a 2048-bit modulus and a prime certainty of 12.
            generator.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(0x10001), new SecureRandom(), 2048, 12));
            PgpKeyPair pair = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, generator.GenerateKeyPair(), DateTime.UtcNow);
            // The secret key is protected with AES-256 under the passphrase "secret"; true selects
            // SHA-1 for the key's checksum, and no extra signature subpackets are added.
            PgpSecretKey secret = new PgpSecretKey(PgpSignature.DefaultCertification, pair, "batch@xstream.test", SymmetricKeyAlgorithmTag.Aes256,
                "secret".ToCharArray(), true, null, null, new SecureRandom());
            // Disposing the armored stream before the file stream writes the armor footer, so each
            // .asc file is complete when MakeKeys returns.
            using (Stream file = File.Create(Path.Combine(folder, "pub.asc")))
            using (ArmoredOutputStream pub = new ArmoredOutputStream(file))
            {
                secret.PublicKey.Encode(pub);
            }
            using (Stream file = File.Create(Path.Combine(folder, "sec.asc")))
            using (ArmoredOutputStream sec = new ArmoredOutputStream(file))
            {
                secret.Encode(sec);
            }
            return folder;
        }
    }
}
