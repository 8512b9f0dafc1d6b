// Stand-in for the maker's MilleBridge library: a record of the prescription queue as the cloud and MilleDbStorage exchange it (JSON).
using System;
using Eu.Teltaza.MilleCommons.Beans;

namespace MilleBridge.Queue
{
    /// <summary>Una riga di app_queue con i nomi delle colonne, come viaggia in JSON.</summary>
    public class app_queue
    {
        public string id { get; set; }
        public string data_ext { get; set; }
        public string data_int { get; set; }
        public string patient_id { get; set; }
        public string prescription_id { get; set; }
        public string receiver_id { get; set; }
        public string sender_id { get; set; }
        public PrescriptionStatus status { get; set; }
        public DateTime date_upd { get; set; }
        public DateTime time_last { get; set; }
        public string print_buffer { get; set; }
        public string dataset_version { get; set; }
        public string project_name { get; set; }
        public bool printed { get; set; }
        public bool printed_by_sender { get; set; }
        public string concessossn { get; set; }
        public string titolarecf { get; set; }
        public string titolarenome { get; set; }
        public string iup { get; set; }
        public string nre { get; set; }
        public string note { get; set; }
        public string info { get; set; }
    }
}
