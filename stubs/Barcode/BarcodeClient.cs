// Stand-in for the maker's Barcode.Client library (pad barcode service on port 10084 of the server): keeps each printer's pad barcode in a local file.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using log4net;

namespace Barcode.Client
{
    public interface IBarcodeClient
    {
        void Init(string serverAddress, int port);

        /// <summary>Barcode del blocchetto caricato sulla stampante (vuoto se non ce n'è); status 0 = riuscito.</summary>
        string ReadBarcode(string stampante, out bool ordineInverso, out int status);

        /// <summary>Registra il barcode del blocchetto caricato sulla stampante; status 0 = riuscito.</summary>
        void SetBarcode(string stampante, string brcData, bool ordineInverso, out int status);

        /// <summary>Vero se il carattere di controllo è quello del barcode.</summary>
        bool CheckCodiceControllo(string barCode, string codiceControllo);
    }

    /// <summary>
    /// Al posto del servizio del server, i barcode stanno nel file barcode_stampanti.txt (una riga per stampante:
    /// stampante, barcode, ordine inverso 0/1, separati da tab) e il registro dei blocchetti in blocchetti.log,
    /// nella cartella dell'impostazione BarcodeClientFolder (se assente, quella del programma).
    /// </summary>
    public class BarcodeClient : IBarcodeClient
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(BarcodeClient));
        private const int StatusOk = 0;
        private const int StatusErroreFile = 1;
        private const int LunghezzaBarcode = 15;
        private const string Code39 = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%";

        private string _server;
        private int _port;

        private static string Cartella
        {
            get
            {
                string dir = ConfigurationManager.AppSettings["BarcodeClientFolder"];
                return string.IsNullOrEmpty(dir) ? AppDomain.CurrentDomain.BaseDirectory : dir;
            }
        }

        private static string FileBarcode
        {
            get { return Path.Combine(Cartella, "barcode_stampanti.txt"); }
        }

        public void Init(string serverAddress, int port)
        {
            _server = serverAddress;
            _port = port;
            logger.Info("Servizio barcode " + _server + ":" + _port + " sostituito dal file " + FileBarcode);
        }

        public string ReadBarcode(string stampante, out bool ordineInverso, out int status)
        {
            ordineInverso = false;
            try
            {
                string[] riga = LeggiRighe().FirstOrDefault(r => r[0] == stampante);
                status = StatusOk;
                if (riga == null)
                {
                    return string.Empty;
                }
                ordineInverso = riga[2] == "1";
                return riga[1];
            }
            catch (Exception ex)
            {
                logger.Error("Lettura barcode della stampante " + stampante, ex);
                status = StatusErroreFile;
                return string.Empty;
            }
        }

        public void SetBarcode(string stampante, string brcData, bool ordineInverso, out int status)
        {
            try
            {
                List<string[]> righe = LeggiRighe().Where(r => r[0] != stampante).ToList();
                righe.Add(new[] { stampante, brcData, ordineInverso ? "1" : "0" });
                Directory.CreateDirectory(Cartella);
                File.WriteAllLines(FileBarcode, righe.Select(r => string.Join("\t", r)));
                status = StatusOk;
            }
            catch (Exception ex)
            {
                logger.Error("Salvataggio barcode della stampante " + stampante, ex);
                status = StatusErroreFile;
            }
        }

        /// <summary>
        /// Il codice a barre della ricetta è un Code 39: il carattere di controllo è quello del Code 39 (modulo 43),
        /// la somma dei valori dei primi 14 caratteri modulo 43. Vero se codiceControllo è quel carattere.
        /// </summary>
        public bool CheckCodiceControllo(string barCode, string codiceControllo)
        {
            if (barCode == null || barCode.Length != LunghezzaBarcode || codiceControllo == null || codiceControllo.Length != 1)
            {
                return false;
            }
            int somma = 0;
            foreach (char c in barCode.Substring(0, LunghezzaBarcode - 1).ToUpperInvariant())
            {
                int valore = Code39.IndexOf(c);
                if (valore < 0)
                {
                    return false;
                }
                somma += valore;
            }
            return Code39[somma % Code39.Length] == char.ToUpperInvariant(codiceControllo[0]);
        }

        /// <summary>Aggiunge al registro dei blocchetti: data e ora, stampante, barcode, utente.</summary>
        public static void ScriviLogBlocchetto(string stampante, string brcData, string user)
        {
            Directory.CreateDirectory(Cartella);
            File.AppendAllText(Path.Combine(Cartella, "blocchetti.log"),
                string.Join("\t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), stampante, brcData, user) + Environment.NewLine);
        }

        private static IEnumerable<string[]> LeggiRighe()
        {
            if (!File.Exists(FileBarcode))
            {
                return Enumerable.Empty<string[]>();
            }
            return File.ReadAllLines(FileBarcode).Select(l => l.Split('\t')).Where(r => r.Length == 3).ToList();
        }
    }
}
