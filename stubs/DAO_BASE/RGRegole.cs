// Stand-in for the maker's DAO_BASE library: the options of the rules engine (table rg_regole).
using System;
using System.Collections.Generic;
using System.Linq;
using MilleBridge;

namespace DAO_BASE
{
    public static class RGRegole
    {
        /// <summary>
        /// Il valore della regola nome per la regione e il contesto (es. "sms=true"): vale la regola
        /// più specifica (regione, poi contesto) che non ha codici o ha uno dei codici dati (elenco
        /// 'A','B'); senza regola, valoreDefault. utente e parametri non cambiano la scelta.
        /// </summary>
        public static string get_opzione_rgregole_s(string nome, string valoreDefault, string regione, string utente, string contesto, string codici, string parametri)
        {
            HashSet<string> inGioco = new HashSet<string>(
                (codici ?? string.Empty).Split(',').Select(c => c.Trim().Trim('\'').Trim()).Where(c => c.Length > 0),
                StringComparer.OrdinalIgnoreCase);
            using (var db = MilleDb.OpenMillePs())
            {
                var regole = db.Query("SELECT codici, valore FROM rg_regole WHERE nome = @nome AND regione IN ('', @regione) AND contesto IN ('', @contesto) ORDER BY regione DESC, contesto DESC, id",
                    r => new { Codici = MilleDb.Str(r, "codici"), Valore = MilleDb.Str(r, "valore") },
                    "nome", nome, "regione", regione ?? string.Empty, "contesto", contesto ?? string.Empty);
                foreach (var regola in regole)
                {
                    string[] codiciRegola = regola.Codici.Split(',').Select(c => c.Trim()).Where(c => c.Length > 0).ToArray();
                    if (codiciRegola.Length == 0 || codiciRegola.Any(inGioco.Contains))
                    {
                        return regola.Valore;
                    }
                }
            }
            return valoreDefault;
        }
    }
}
