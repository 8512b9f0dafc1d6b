// Stand-in for the maker's Utility.SMTPEmail library: the error of a mail send, with the ids of the row and of the mail's patient.
using System;

namespace Utility.SMTPEmail
{
    public class MailException : Exception
    {
        public MailException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }

        /// <summary>Invio rifiutato perché il paziente della mail non è quello della riga.</summary>
        public MailException(string message, string patientIdFromRow, string patientIdMail, string prescriptionId)
            : base(message)
        {
            PatientId_FromRow = patientIdFromRow;
            PatientId_Mail = patientIdMail;
            PrescriptionId = prescriptionId;
        }

        public string PatientId_FromRow { get; }

        public string PatientId_Mail { get; }

        public string PrescriptionId { get; }
    }
}
