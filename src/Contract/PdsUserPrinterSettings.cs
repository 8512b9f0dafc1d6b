using System;
using System.IO;
using System.Xml.Serialization;

namespace Elvetia.PDS.Contract
{
    /// <summary>
    /// Le stampanti di un utente in un ambulatorio: ricetta rossa, bianca e promemoria della
    /// dematerializzata, ognuna per la postazione del medico e per quella del collaboratore.
    /// UserId è l'utente (IdStr); AssociatedId, se valorizzato, il collaboratore per cui valgono;
    /// InheritedUserSettings l'id del titolare di cui l'utente usa la configurazione.
    /// </summary>
    [Serializable]
    public class PdsUserPrinterSettings : ICloneable
    {
        public string UserId { get; set; }
        public string AssociatedId { get; set; }
        public string InheritedUserSettings { get; set; }
        public Printer Red { get; set; } = new Printer();
        public Printer White { get; set; } = new Printer();
        public Printer Demat { get; set; } = new Printer();
        public bool StampaMaiGrassetto { get; set; }
        public bool SelezionaStampantePrimaDiStampare { get; set; }
        public string ModuloC { get; set; }
        /// <summary>0 nessuna scalatura, 1 adatta all'area stampabile, 2 riduci all'area stampabile.</summary>
        public int PageScaling { get; set; }

        /// <summary>Una copia completa, che si può modificare senza toccare l'originale.</summary>
        public object Clone()
        {
            XmlSerializer serializer = new XmlSerializer(typeof(PdsUserPrinterSettings));
            using (MemoryStream ms = new MemoryStream())
            {
                serializer.Serialize(ms, this);
                ms.Position = 0;
                return serializer.Deserialize(ms);
            }
        }
    }
}
