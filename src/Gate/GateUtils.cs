using Beans;

namespace Elvetia.PDS.Gate
{
    public static class Utils
    {
        /// <summary>
        /// Il flusso di stampa dell'anteprima del promemoria di una prescrizione non ancora inviata:
        /// il buffer di stampa che il programma host ha dato con la prescrizione.
        /// </summary>
        public static string GetMemoPreview(QueueRow row, string progetto, string nosologico)
        {
            return row.PrintBuffer ?? string.Empty;
        }
    }
}
