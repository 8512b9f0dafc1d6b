// Stand-in for the regional e-prescription services (insertion with NRE, SAASPE cancellation) that Core.SendPrescription reaches: validates the prescription, numbers it and keeps it in a folder.
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using log4net;

namespace Regione
{
    /// <summary>Risposta del servizio regionale: codice (0 accettata, 4 rifiutata), NRE e messaggio.</summary>
    public class EsitoRegione
    {
        public int Codice { get; set; }
        public string Nre { get; set; }
        public string Messaggio { get; set; }
    }

    /// <summary>
    /// Il servizio regionale delle ricette. Una prescrizione valida riceve un NRE (codice regione,
    /// "A", progressivo di 11 cifre) ed è conservata come &lt;NRE&gt;.xml nella cartella
    /// dell'impostazione ServizioRicetteFolder (se assente, "regione" accanto al programma);
    /// l'annullamento segna la ricetta conservata come annullata.
    /// </summary>
    public static class ServizioRicette
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(ServizioRicette));

        public const int Accettata = 0;
        public const int Rifiutata = 4;

        private static string Cartella
        {
            get
            {
                string dir = ConfigurationManager.AppSettings["ServizioRicetteFolder"];
                return string.IsNullOrEmpty(dir) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "regione") : dir;
            }
        }

        /// <summary>Il file della ricetta registrata con l'NRE dato.</summary>
        public static string FileRicetta(string nre)
        {
            return Path.Combine(Cartella, nre + ".xml");
        }

        /// <summary>Registra la prescrizione (dataInt: Elenco_impegnative/IMPEGNATIVA) e le dà un NRE.</summary>
        public static EsitoRegione Invia(string codiceRegione, string patientId, string prescriptionId, string dataInt)
        {
            XElement impegnativa;
            try
            {
                impegnativa = XElement.Parse(dataInt ?? string.Empty).DescendantsAndSelf("IMPEGNATIVA").FirstOrDefault();
            }
            catch (XmlException)
            {
                impegnativa = null;
            }
            string errore = impegnativa == null ? "Impegnativa mancante o non leggibile"
                : ((string)impegnativa.Attribute("cf_titolare") ?? string.Empty).Length != 16 ? "Codice fiscale del medico titolare non valido"
                : !impegnativa.HasElements ? "Nessuna prestazione prescritta"
                : string.IsNullOrEmpty(patientId) || string.IsNullOrEmpty(prescriptionId) ? "Assistito o prescrizione mancante"
                : null;
            if (errore != null)
            {
                return Rifiuta(errore);
            }
            Directory.CreateDirectory(Cartella);
            for (int n = Directory.GetFiles(Cartella, "*.xml").Length + 1; ; n++)
            {
                string nre = (codiceRegione ?? string.Empty).PadLeft(3, '0') + "A" + n.ToString("D11");
                try
                {
                    using (FileStream f = new FileStream(FileRicetta(nre), FileMode.CreateNew))
                    {
                        new XElement("ricetta", new XAttribute("nre", nre), new XAttribute("assistito", patientId),
                            new XAttribute("prescrizione", prescriptionId), new XAttribute("data", DateTime.Now), impegnativa).Save(f);
                    }
                }
                catch (IOException) when (File.Exists(FileRicetta(nre)))
                {
                    continue;
                }
                logger.Info("Prescrizione " + prescriptionId + " registrata con NRE " + nre);
                return new EsitoRegione { Codice = Accettata, Nre = nre, Messaggio = "PRESCRIZIONE REGISTRATA CON NRE " + nre };
            }
        }

        /// <summary>Annulla la prescrizione registrata con l'NRE dato.</summary>
        public static EsitoRegione Annulla(string nre)
        {
            if (string.IsNullOrEmpty(nre) || !File.Exists(FileRicetta(nre)))
            {
                return Rifiuta("NRE " + nre + " non registrato");
            }
            XElement ricetta = XElement.Load(FileRicetta(nre));
            if (ricetta.Attribute("annullata") != null)
            {
                return Rifiuta("Prescrizione con NRE " + nre + " già annullata");
            }
            ricetta.SetAttributeValue("annullata", DateTime.Now);
            ricetta.Save(FileRicetta(nre));
            logger.Info("Prescrizione con NRE " + nre + " annullata");
            return new EsitoRegione { Codice = Accettata, Nre = nre, Messaggio = "PRESCRIZIONE CON NRE " + nre + " ANNULLATA" };
        }

        private static EsitoRegione Rifiuta(string messaggio)
        {
            logger.Warn("Richiesta rifiutata: " + messaggio);
            return new EsitoRegione { Codice = Rifiutata, Messaggio = messaggio };
        }
    }
}
