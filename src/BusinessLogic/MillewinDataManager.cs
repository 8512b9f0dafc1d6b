using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Beans;
using Elvetia.Millewin.Contract;
using log4net;
using MilleBridge;
using MilleBridge.Queue;

namespace Elvetia.PDS.BusinessLogic
{
    /// <summary>
    /// Data manager di Millewin: collega un utente Millewin (tabella utenti) e gli dà accesso alle
    /// sue opzioni, ai pazienti e alle impegnative del database.
    /// </summary>
    public class MillewinDataManager : IMillewin, IDisposable
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(MillewinDataManager));

        private readonly DBConnectionParams _connectionParams;

        /// <summary>Opzioni lette dal database: tipo|utente|chiave → valore.</summary>
        private Dictionary<string, string> _opzioni;

        private string _currentPatient;

        /// <summary>
        /// Collega l'utente username; solleva UnauthorizedAccessException se l'utente non esiste o
        /// la password è sbagliata.
        /// </summary>
        public MillewinDataManager(string username, string password, DBConnectionParams connectionParams)
        {
            _connectionParams = connectionParams ?? throw new ArgumentNullException("connectionParams");

            object id;
            using (var db = new MilleDb(_connectionParams))
            {
                id = db.Scalar("SELECT id FROM utenti WHERE lower(username) = lower(@username) AND password = @password",
                    "username", username ?? string.Empty, "password", password ?? string.Empty);
            }
            if (id == null)
            {
                logger.Warn("Accesso negato all'utente Millewin " + username);
                throw new UnauthorizedAccessException("Utente o password di Millewin errati");
            }

            using (var dao = new AdoUserDao(_connectionParams))
            {
                User = dao.FindById(IdMwUser.GetIdMw(Convert.ToString(id)));
            }
            RefreshOpzioni();
            logger.Info("Collegato a Millewin come " + username + " (" + User.IdMw.IdStr + ", " + User.Tipo + ")");
        }

        /// <summary>Il data manager visto come Millewin (IMillewin).</summary>
        public IMillewin Base
        {
            get { return this; }
        }

        #region IMillewin

        public User User { get; private set; }

        public List<User> GetListaUtenti()
        {
            using (var dao = new AdoUserDao(_connectionParams))
            {
                return dao.FindAll();
            }
        }

        public void ReloadSubstitution(string filtroFigure)
        {
            logger.Debug("ReloadSubstitution: " + filtroFigure);
            using (var dao = new AdoUserDao(_connectionParams))
            {
                User u = dao.FindById(User.IdMw);
                if (u != null)
                {
                    User = u;
                }
            }
        }

        public string GetOpzione(TipoOpzione tipo, string nome)
        {
            string valore;
            if (_opzioni.TryGetValue(ChiaveOpzione(tipo, User.IdMw.IdStr, nome), out valore) ||
                _opzioni.TryGetValue(ChiaveOpzione(tipo, string.Empty, nome), out valore))
            {
                return valore ?? string.Empty;
            }
            return string.Empty;
        }

        public void SetOpzione(TipoOpzione tipo, string nome, string valore)
        {
            using (var db = new MilleDb(_connectionParams))
            {
                db.Execute("INSERT INTO opzioni (tipo, utente, chiave, valore) VALUES (@tipo, @utente, @chiave, @valore) " +
                    "ON CONFLICT (tipo, utente, chiave) DO UPDATE SET valore = EXCLUDED.valore",
                    "tipo", tipo.ToString(), "utente", User.IdMw.IdStr, "chiave", nome, "valore", valore);
            }
            _opzioni[ChiaveOpzione(tipo, User.IdMw.IdStr, nome)] = valore;
        }

        public string GetOpzionePerAssociante(string codiceFiscaleAssociante, string nome)
        {
            object valore;
            using (var db = new MilleDb(_connectionParams))
            {
                valore = db.Scalar("SELECT o.valore FROM opzioni o LEFT JOIN utenti u ON u.id = o.utente " +
                    "WHERE o.chiave = @chiave AND (upper(u.codice_fiscale) = upper(@cf) OR o.utente = '') ORDER BY (o.utente = '') LIMIT 1",
                    "chiave", nome, "cf", codiceFiscaleAssociante ?? string.Empty);
            }
            return valore != null ? Convert.ToString(valore) : string.Empty;
        }

        public void RefreshOpzioni()
        {
            var opzioni = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (var db = new MilleDb(_connectionParams))
            using (var cmd = db.Command("SELECT tipo, utente, chiave, valore FROM opzioni WHERE utente IN ('', @utente)", "utente", User.IdMw.IdStr))
            using (var dr = cmd.ExecuteReader())
            {
                while (dr.Read())
                {
                    TipoOpzione tipo;
                    if (Enum.TryParse(dr.GetString(0), true, out tipo))
                    {
                        opzioni[ChiaveOpzione(tipo, dr.GetString(1), dr.GetString(2))] = dr.IsDBNull(3) ? null : dr.GetString(3);
                    }
                }
            }
            _opzioni = opzioni;
        }

        public void ForzaRiletturaConfigurazioneStampanti()
        {
            RefreshOpzioni();
        }

        public Paziente GetPaziente(string idPaziente)
        {
            string codice = new IdMwPatient(idPaziente).IdStr;
            if (codice.Length == 0 || codice.IndexOf('\0') >= 0)
            {
                return null;
            }
            using (var db = new MilleDb(_connectionParams))
            using (var cmd = db.Command("SELECT pa_nome, pa_cogn, pa_codfisc, pa_cell, pa_email FROM pazienti WHERE codice = @codice",
                "codice", codice))
            using (var dr = cmd.ExecuteReader())
            {
                if (!dr.Read())
                {
                    return null;
                }
                return new Paziente
                {
                    Nome = MilleDb.Str(dr, "pa_nome"),
                    Cognome = MilleDb.Str(dr, "pa_cogn"),
                    CodiceFiscale = MilleDb.Str(dr, "pa_codfisc"),
                    Cellulare = MilleDb.Str(dr, "pa_cell"),
                    Email = MilleDb.Str(dr, "pa_email")
                };
            }
        }

        public int SetCurrentPatient(string patient_id)
        {
            if (GetPaziente(patient_id) == null)
            {
                logger.Warn("SetCurrentPatient: paziente " + patient_id + " inesistente");
                return 0;
            }
            _currentPatient = new IdMwPatient(patient_id).IdEsa;
            logger.Info("Paziente corrente: " + _currentPatient);
            return 1;
        }

        public string GeneraPublImpegnativaString(string idPaziente, string idImpegnativa)
        {
            Paziente p = GetPaziente(idPaziente) ?? new Paziente();
            var impegnativa = new XElement("impegnativa", new XElement("id_impegnativa", idImpegnativa));
            using (var db = new MilleDb(_connectionParams))
            using (var cmd = db.Command("SELECT chiave, valore FROM impegnative_ext WHERE patient_id = @paziente AND prescription_id = @impegnativa ORDER BY chiave",
                "paziente", new IdMwPatient(idPaziente).IdEsa, "impegnativa", idImpegnativa ?? string.Empty))
            using (var dr = cmd.ExecuteReader())
            {
                while (dr.Read())
                {
                    impegnativa.Add(new XElement(NomeElemento(dr.GetString(0)), MilleDb.Str(dr, "valore")));
                }
            }
            var xml = new XElement("publ_impegnativa",
                new XElement("paziente",
                    new XElement("id_paziente", new IdMwPatient(idPaziente).IdEsa),
                    new XElement("cognome", p.Cognome),
                    new XElement("nome", p.Nome),
                    new XElement("codice_fiscale", p.CodiceFiscale),
                    new XElement("data_indirizzo_email_paziente", p.Email),
                    new XElement("data_cellulare_paziente", p.Cellulare)),
                impegnativa,
                new XElement("medico",
                    new XElement("id_medico", User.IdMw.IdStr),
                    new XElement("codice_fiscale", User.CodiceFiscale)));
            return xml.ToString(SaveOptions.DisableFormatting);
        }

        public void SetExtendedImpegnativa(string idPaziente, string idImpegnativa, string chiave, string valore)
        {
            using (var db = new MilleDb(_connectionParams))
            {
                db.Execute("INSERT INTO impegnative_ext (patient_id, prescription_id, chiave, valore) VALUES (@paziente, @impegnativa, @chiave, @valore) " +
                    "ON CONFLICT (patient_id, prescription_id, chiave) DO UPDATE SET valore = EXCLUDED.valore",
                    "paziente", new IdMwPatient(idPaziente).IdEsa, "impegnativa", idImpegnativa, "chiave", chiave, "valore", valore);
            }
        }

        public void InserisciIupNre(string idPaziente, string idImpegnativa, string iup, string nre)
        {
            SetExtendedImpegnativa(idPaziente, idImpegnativa, "IUP", iup);
            SetExtendedImpegnativa(idPaziente, idImpegnativa, "NRE", nre);
        }

        public bool EsisteBarCodeInDB(string barCode)
        {
            // Regione (3) + anno (2) + blocchetto (7): le ricette dello stesso blocchetto.
            string blocchetto = barCode.Length > 12 ? barCode.Substring(0, 12) : barCode;
            using (var db = new MilleDb(_connectionParams))
            {
                return db.Scalar("SELECT 1 FROM app_queue WHERE nre LIKE @blocchetto || '%' OR iup LIKE @blocchetto || '%' " +
                    "UNION SELECT 1 FROM impegnative_ext WHERE chiave IN ('NRE', 'IUP') AND valore LIKE @blocchetto || '%' LIMIT 1",
                    "blocchetto", blocchetto) != null;
            }
        }

        public bool IsRrsSyncInProgress()
        {
            using (var db = new MilleDb(_connectionParams))
            {
                return db.Scalar("SELECT 1 FROM sync_lock WHERE tipo = 'RRS' AND id = @utente AND scadenza > now()", "utente", User.IdMw.IdStr) != null;
            }
        }

        #endregion

        public void Dispose()
        {
            User = null;
            _opzioni = null;
        }

        #region accesso al database

        private static string ChiaveOpzione(TipoOpzione tipo, string utente, string chiave)
        {
            return tipo + "|" + utente + "|" + chiave;
        }

        private static string NomeElemento(string nome)
        {
            return System.Xml.XmlConvert.EncodeLocalName(nome);
        }

        #endregion
    }
}
