namespace Elvetia.PDS.Contract
{
    /// <summary>
    /// I parametri della sessione di Millewin (PDS_LOGGED_USERID, PDS_LOGGED_USER_ASSOCIATI, ...):
    /// i valori che il programma ospite pubblica con Pds.PropertySet sotto Global\&lt;chiave&gt;.
    /// </summary>
    public static class MW_SessionParams
    {
        /// <summary>Il valore del parametro, o null se il programma ospite non lo ha pubblicato.</summary>
        public static string Get(string key)
        {
            using (MMF mmf = new MMF("Global\\" + key, 10000))
            {
                return mmf.LeggiFileMappatoInMemoria();
            }
        }
    }
}
