// Stand-in for the maker's Beans library: a Millewin user (doctor, secretary, ...).
using System.Collections.Generic;
using Eu.Teltaza.MilleCommons.Beans;

namespace Beans
{
    public class User : IUser, IPdsUser
    {
        public IdMwUser IdMw { get; set; }
        public TipoUtente Tipo { get; set; }
        public string Nome { get; set; }
        public string Cognome { get; set; }
        public string CodiceFiscale { get; set; }
        public string Qualifica { get; set; }
        public string RrsnetUsername { get; set; }
        public string CodiceRegione { get; set; }
        public string CodiceAsl { get; set; }
        /// <summary>Medico ospite dello studio.</summary>
        public bool SonoOspite { get; set; }
        /// <summary>Il sostituto che lavora ora al posto di questo medico, o null.</summary>
        public IdMwUser SostitutoAttualeIdMw { get; set; }
        /// <summary>Codici fiscali dei titolari per cui lavora (segretaria, sostituto).</summary>
        public List<string> TitolariAssociati { get; set; } = new List<string>();
        public string DefaultPrinterDemat { get; set; }
        public string DefaultPrinterDematColl { get; set; }

        /// <summary>Il nome, come appare negli elenchi dei medici.</summary>
        public override string ToString()
        {
            return Nome;
        }
    }
}
