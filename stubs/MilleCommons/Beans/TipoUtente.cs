// Stand-in for the maker's MilleCommons library: the kind of a Millewin user or figure.
namespace Eu.Teltaza.MilleCommons.Beans
{
    /// <summary>Tipo di un utente Millewin, o di una figura associata a un medico.</summary>
    public enum TipoUtente
    {
        Medico = 0,
        /// <summary>Segretaria/collaboratore di studio: predispone le prescrizioni per il medico.</summary>
        Segretaria = 1,
        Infermiere = 2,
        /// <summary>Medico sostituto, che lavora per i titolari associati.</summary>
        Sostituto = 3,
        /// <summary>Medico che vede i medici della propria figura (Fi_Medi).</summary>
        FiMedico = 4,
        Administrator = 5,
        /// <summary>Associazione di sola consultazione referti (medico ospite / contabilizzazione).</summary>
        ConsultazioneReferti = 6,
        PAZIENTE = 7,
        DIPENDENTE_STATO_MASTER = 8
    }
}
