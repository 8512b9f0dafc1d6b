// Stand-in for the maker's Beans library: one row of the prescription queue (table app_queue).
using System;
using Beans.Commons;
using Eu.Teltaza.MilleCommons.Beans;

namespace Beans
{
    /// <summary>
    /// Riga della coda prescrizioni. Le proprietà corrispondono alle colonne di app_queue
    /// (id, data_ext, data_int, patient_id, prescription_id, receiver_id, sender_id, status,
    /// date_upd, time_last, print_buffer, dataset_version, project_name, printed,
    /// printed_by_sender, concessossn, titolarecf, titolarenome, iup, nre, note, info);
    /// Nrbe e PinNrbe vengono dai parametri di data_ext.
    /// </summary>
    public class QueueRow
    {
        public string Id { get; set; }
        /// <summary>Parametri estesi della prescrizione, in XML (vedi QueueParameterExtensionMethods).</summary>
        public string DataExt { get; set; }
        /// <summary>Dati interni (XML dell'impegnativa).</summary>
        public string DataInt { get; set; }
        public string PatientId { get; set; }
        public string PrescriptionId { get; set; }
        /// <summary>IdStr dell'utente che riceve la prescrizione (il medico).</summary>
        public string ReceiverId { get; set; }
        /// <summary>IdStr dell'utente che l'ha inviata (il medico stesso o la segretaria).</summary>
        public string SenderId { get; set; }
        public PrescriptionStatus Status { get; set; }
        public DateTime DateUpd { get; set; }
        public DateTime TimeLast { get; set; }
        public string PrintBuffer { get; set; }
        public string DataSetVersion { get; set; }
        public string ProjectName { get; set; }
        public bool Printed { get; set; }
        public bool PrintedBySender { get; set; }
        public string ConcessoSSN { get; set; }
        public string TitolareCF { get; set; }
        public string TitolareNome { get; set; }
        public string Iup { get; set; }
        public string Nre { get; set; }
        public string Nrbe { get; set; }
        public string PinNrbe { get; set; }
        public string Note { get; set; }
        public string Info { get; set; }

        /// <summary>La data della prescrizione è quella del suo inserimento in coda.</summary>
        public DateTime DataPrescrizione
        {
            get { return TimeLast; }
        }

        /// <summary>
        /// Vera per una prescrizione davvero dematerializzata: dataset 2.x (tranne il 2.5, che si
        /// stampa come la ricetta rossa) e non stampata in facsimile (Stampa_facsimile = true,
        /// regime di LP o a carico del paziente).
        /// </summary>
        public bool isTrueDematPrescription()
        {
            if (DataSetVersion == null || !DataSetVersion.StartsWith("2.") || DataSetVersion == "2.5")
            {
                return false;
            }
            string facsimile = DataExt.DecodeParameters().GetParameter("Stampa_facsimile");
            return !"true".Equals(facsimile?.Trim().ToLowerInvariant());
        }
    }
}
