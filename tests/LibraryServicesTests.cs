/*
 * Checks the Pds jobs that need no login, each on a new host Pds: text encryption and keyed
 * encryption round trips, the configured server address, and logging into the PdsLogDir folder.
 * The log tests first clear their file or folder, so the content and counts they check come only
 * from this run.
 */
using System.Configuration;
using System.IO;
using Elvetia.PDS.Framework;
using Xunit;

namespace PDS.Tests
{
    /// <summary>Jobs of the library that need no session, through Pds as the host creates it.</summary>
    public class LibraryServicesTests
    {
        private readonly IPdsCom _pds = new Pds();

        [Fact]
        public void EncryptText_then_DecryptText_gives_the_text_back()
        {
            string cipher = _pds.EncryptText("ciao");

            Assert.NotEqual("ciao", cipher);
            Assert.Equal("ciao", _pds.DecryptText(cipher));
        }

        [Fact]
        public void Decrypt_needs_the_key_that_encrypted()
        {
            string cipher = _pds.Encrypt("ricetta", "chiave-uno");

            Assert.Equal("ricetta", _pds.Decrypt(cipher, "chiave-uno"));
            // A wrong key must not give the plain text back, and text that was never encrypted
            // decrypts to an empty string rather than an exception.
            Assert.NotEqual("ricetta", _pds.Decrypt(cipher, "chiave-due"));
            Assert.Equal(string.Empty, _pds.DecryptText("non cifrato"));
        }

        [Fact]
        public void GetMillewinServerIp_gives_the_address_of_its_setting()
        {
            Assert.Equal(ConfigurationManager.AppSettings["MillewinServerIp"], _pds.GetMillewinServerIp());
        }

        [Fact]
        public void Log_writes_the_text_in_the_log_folder()
        {
            string file = Path.Combine(ConfigurationManager.AppSettings["PdsLogDir"], "prova_test.txt");
            File.Delete(file);

            _pds.Log("prova", "prova_test.txt", false);
            _pds.Log("seconda", "prova_test.txt", false);

            // With false, the second call replaces the file content, so only "seconda" remains.
            Assert.Equal("seconda", File.ReadAllText(file));
        }

        [Fact]
        public void LogRequest_and_LogResponse_keep_each_message_in_a_file_of_its_own()
        {
            string folder = Path.Combine(ConfigurationManager.AppSettings["PdsLogDir"], "PROGETTO_TEST");
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);

            _pds.LogRequest("<richiesta/>", "PROGETTO_TEST", "SERVIZIO", true);
            _pds.LogRequest("<richiesta2/>", "PROGETTO_TEST", "SERVIZIO", true);
            _pds.LogResponse("<risposta/>", "PROGETTO_TEST", "SERVIZIO", true);

            // Three calls with the same project and service give three files. Each request and
            // response gets a file of its own instead of being appended.
            Assert.Equal(3, Directory.GetFiles(folder, "*.xml").Length);
        }
    }
}
