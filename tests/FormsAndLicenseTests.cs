/*
 * Tests comment clearing, the trial form's expiry check, license refusal, the round trip of saving
 * and loading a license, the hex and hash helpers, and the license key. The assembly attribute
 * runs every test on one thread. One test writes a license file beside the application and deletes
 * it in a finally block, so the test expecting no license still finds none.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using SybeLor.Licensing;
using Xunit;

// Mono's Windows Forms is not thread-safe: forms made on parallel test threads crash the test host.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Renberel.Compilers.VisualBNF.Tests
{
    public class ClearCommentsTests
    {
        [Fact]
        public void CommentsBecomeSpacesAndEveryOffsetStays()
        {
            MainForm form = new MainForm();

            // "// x" is 4 characters and becomes 4 spaces; the CRLF after it stays.
            Assert.Equal("A ::= B; " + Spaces(4) + "\r\nB;", form.ClearComments("A ::= B; // x\r\nB;"));
            Assert.Equal("a" + Spaces(3) + "\n" + Spaces(3) + "b", form.ClearComments("a/* \n */b"));
            // A quoted string, with an escaped quote in it, holds no comment.
            Assert.Equal("S ::= \"//\\\" /*\";" + Spaces(2), form.ClearComments("S ::= \"//\\\" /*\";//"));
            // An unterminated block comment clears the rest.
            Assert.Equal("x " + Spaces(4) + "\r\n" + Spaces(1), form.ClearComments("x /* y\r\nz"));
        }

        static string Spaces(int count)
        {
            return new string(' ', count);
        }
    }

    public class LicenseTests
    {
        /// <summary>
        /// Reads alternating name and value pairs; an odd count makes namesAndValues[i + 1] throw
        /// IndexOutOfRangeException on the last name.
        /// </summary>
        static LicenseNodeCollection Nodes(string type, params string[] namesAndValues)
        {
            LicenseNodeCollection nodes = new LicenseNodeCollection();
            nodes.Type = type;
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                LicenseNode node = new LicenseNode();
                node.Name = namesAndValues[i];
                node.Value = namesAndValues[i + 1];
                nodes.Add(node);
            }
            return nodes;
        }

        [Fact]
        public void TrialFormExpiresAtTheExpiresDate()
        {
            TrialForm trial = new TrialForm();

            // Read as month, day, year; 2000 lies in the past and 2999 in the future, so the two
            // dates give true and then false.
            trial.Nodes = Nodes("T", "Expires", "01/01/2000");
            Assert.True(trial.Expired);
            trial.Nodes = Nodes("T", "Expires", "01/01/2999");
            Assert.False(trial.Expired);
        }

        [Fact]
        public void SemanticsIsRefusedWithoutALicense()
        {
            // With no license file beside the application, the Semantics constructor throws.
            Assert.Throws<LicenseException>(() => new Semantics());
        }

        [Fact]
        public void ALicenseWhoseSignatureDoesNotVerifyIsRefused()
        {
            // The license has the right type and user, but its signature values do not verify.
            string file = Application.StartupPath + "\\" + EnterpriseLicenseConstants.LicenseFile;
            EnterpriseLicenseProvider writer = new EnterpriseLicenseProvider();
            writer.Licenses.Add(Nodes(typeof(Semantics).FullName, "User", "someone",
                "Hash", "0123456789abcdef", "Modulus", "c0ffee00c0ffee00c0ffee00c0ffee01", "Exponent", "010001"));
            writer.SaveLicense(file);
            try
            {
                EnterpriseLicenseProvider provider = new EnterpriseLicenseProvider();
                License license = provider.GetLicense(LicenseManager.CurrentContext, typeof(Semantics), null, false);

                // The file loads as one license, but because verification fails GetLicense returns
                // null and Semantics is still refused.
                Assert.Single(provider.Licenses);
                Assert.Null(license);
                Assert.Throws<LicenseException>(() => new Semantics());
            }
            finally
            {
                // Runs even if an assert fails, so no license file is left for later tests.
                File.Delete(file);
            }
        }

        [Fact]
        public void SavedLicenseLoadsBack()
        {
            EnterpriseLicenseProvider saved = new EnterpriseLicenseProvider();
            LicenseNodeCollection nodes = Nodes("A.Type", "Name", "value", "Seats", "3");
            // nodes[1] is Seats, so only Seats should come back customizable and Name should not.
            nodes[1].Customizable = true;
            saved.Licenses.Add(nodes);
            saved.Licenses.Add(Nodes("B.Type", "Expires", "01/01/2999"));
            MemoryStream stream = new MemoryStream();
            saved.SaveLicense(stream);

            EnterpriseLicenseProvider loaded = new EnterpriseLicenseProvider();
            // Reads from a new stream over the saved bytes, because the saving stream's position
            // sits at its end.
            loaded.LoadLicense(new MemoryStream(stream.ToArray()));

            Assert.Equal(2, loaded.Licenses.Count);
            Assert.Equal("A.Type", loaded.Licenses[0].Type);
            Assert.Equal("value", loaded.Licenses[0].FindNode("Name").Value);
            Assert.False(loaded.Licenses[0].FindNode("Name").Customizable);
            Assert.Equal("3", loaded.Licenses[0].FindNode("Seats").Value);
            Assert.True(loaded.Licenses[0].FindNode("Seats").Customizable);
            Assert.Equal("B.Type", loaded.Licenses[1].Type);
            Assert.Equal("01/01/2999", loaded.Licenses[1].FindNode("Expires").Value);
        }

        [Fact]
        public void HexAndHashHelpers()
        {
            byte[] bytes = new byte[] { 0x00, 0x0f, 0xa0, 0xff };

            // Two lowercase hex digits per byte with leading zeros kept: 0x00 gives "00" and 0x0f
            // gives "0f"; GetBytesFromString reverses this.
            Assert.Equal("000fa0ff", EnterpriseLicenseProvider.GetStringFromBytes(bytes));
            Assert.Equal(bytes, EnterpriseLicenseProvider.GetBytesFromString("000fa0ff"));
            // GenerateHash returns its digest as 40 lowercase hex characters.
            Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", EnterpriseLicenseProvider.GenerateHash("abc"));
        }

        [Fact]
        public void LicenseKeyIgnoresTheSignatureNodes()
        {
            LicenseArgs args = new LicenseArgs();
            // The key depends on User but not on Hash, Modulus or Exponent: changing those three
            // keeps the key, while changing User changes it.
            string key = new EnterpriseLicense(args, Nodes("T", "User", "a", "Hash", "01", "Modulus", "02", "Exponent", "03")).LicenseKey;

            Assert.Equal(key, new EnterpriseLicense(args, Nodes("T", "User", "a", "Hash", "ff", "Modulus", "fe", "Exponent", "fd")).LicenseKey);
            Assert.NotEqual(key, new EnterpriseLicense(args, Nodes("T", "User", "b", "Hash", "01", "Modulus", "02", "Exponent", "03")).LicenseKey);
        }
    }
}
