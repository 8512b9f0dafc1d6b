using System;
using System.Windows.Forms;
namespace Elvetia.PDS.Framework {
  /// <summary>
  /// Delegati eventi PDS.Framework
  /// </summary>
  public delegate void SaveEventHandler(object sender, System.EventHandler e);
  public delegate void PrintEventHandler(object sender, System.EventHandler e);
  public delegate void PrintRtfEventHandler(object sender, System.EventHandler e);
  public delegate void SaveRtfEventHandler(object sender, System.EventHandler e);
  public delegate void PrintCupEventHandler(object sender, System.EventHandler e);
  public delegate void UndoDateIntervalEventHandler(object sender, System.EventHandler e);
  public delegate void CloseFormEventHandler(object sender, System.EventHandler e);
  public delegate void SelectPatientEventHandler(object sender, System.EventHandler e);
  /// <summary>
  /// Unlike most delegates here, these carry typed event arguments instead of an EventHandler.
  /// </summary>
  public delegate void SelectPrescriptionsEventHandler(object sender, selectPrescriptionsArgs e);
  public delegate void MilleBookEventHandler(object sender, prescriptionArgs e);
  public delegate void MailEventHandler(object sender, System.EventHandler e);
  public delegate void SmsEventHandler(object sender, System.EventHandler e);
  public delegate void SetDateIntervalEventHandler(object sender, DateIntervalArgs e);
  public delegate void CloudEventHandler(object sender, prescriptionCloudArgs e);

  /// <summary>
  /// Enumeratori PDS.Framework
  /// </summary>
  public enum enFrmNetType { mail, sms };

  /// <summary>
  /// Questa interfaccia permette all'applicazione Client (MilleWin) di utilizzare i metodi pubblici del framework PDS
  /// </summary>
  [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
  [System.Runtime.InteropServices.ComVisible(true)]
  public interface IPdsCom {

    int GetPrescriptionAsyncOutcome(string prescriptionId);

    string GetChatStatus();

    /// <summary>
    /// Esegue il login agli applicativi PDS
    /// </summary>
    /// <param name="username">Username utilizzato per il login</param>
    /// <param name="password">Password utilizzata per il login</param>
    /// <param name="userId">userId corrente(filtro per multitenant)</param>
    /// <param name="role">Utente Corrente(es. Doctor)</param>
    /// <param name="LoginClient">Indica se effettuare il login anche all'avvio MilleWin</param>
    bool Login(string username, string password, string userId, string role, bool startThinChatClient = false, bool LoginClient = true);

    /// <summary>
    /// Elimina una ricetta
    /// </summary>
    /// <param name="prescription_id">Id della prescrizione da eliminare</param>
    /// <param name="user_id">userId medicoRegistrato nella prescrizione da eliminare(filtro per multitenant)</param>
    /// <param name="prescriptor_id">prescriptorId medicoRegistrato nella prescrizione da eliminare(filtro per multitenant)</param>
    /// <param name="prescription_time_yyyymmdd_hhmmss">time registrazione della prescrizione da eliminare steampato in questo formato: yyyymmdd_hhmmss</param>

    bool PrescriptionDelete(string prescription_id, string user_id, string prescriptor_id, string prescription_time_yyyymmdd_hhmmss);

    /// <summary>
    /// Elimina una ricetta da collaboratore
    /// </summary>
    /// <param name="prescription_id">Id della prescrizione da eliminare</param>
    /// <param name="user_id">userId medicoRegistrato nella prescrizione da eliminare(filtro per multitenant)</param>
    /// <param name="prescriptor_id">prescriptorId medicoRegistrato nella prescrizione da eliminare(filtro per multitenant)</param>
    /// <param name="prescription_time_yyyymmdd_hhmmss">time registrazione della prescrizione da eliminare steampato in questo formato: yyyymmdd_hhmmss</param>
    bool PrescriptionDeleteForCollaboratore(string prescription_id, string user_id, string prescriptor_id,
      string prescription_time_yyyymmdd_hhmmss);

    /// <summary>
    /// Esegue il logout . Accetta in ingresso il medico connesso(potremmo avere piu medici in lista)
    /// </summary>
    /// <param name="userId">Id del medico</param>
    bool Logout(string userId);

    /// <summary>
    /// Imposta il paziente corrente
    /// </summary>
    /// <param name="codice">Codice fiscale del paziente</param>
    bool SelectPatient(string codice);

    /// <summary>
    /// IN POST ED IN OSPEDALE.
    /// Invia la ricetta verso la promemory folder
    /// </summary>
    /// <param name="qDataExt">stringa a dataext</param>
    /// <param name="qDataInt">stringa a dataint</param>
    /// <param name="senderIdMw">id del medico</param>
    /// <param name="patientId">id del paziente</param>
    /// <param name="prescriptionId">id della ricetta</param>
    /// <param name="qDataPrint">stringa a data print</param>
    /// <param name="receiverIdMw">id del ricevente</param>
    /// <param name="project">progetto(RAO)</param>
    /// <param name="dataSetVersion">ttipologia dataset</param>
    /// <param name="iup">iup della prescrizione (es: attività di laboratorio)</param>
    bool PrescriptionPush(
      string qDataExt, //stringa a dataext
      string qDataInt, //stringa a dataint
      string senderIdMw, //id del medico
      string patientId, //id del paziente
      string prescriptionId, //id della ricetta
      string qDataPrint, //stringa a data print
      string receiverIdMw, //id del ricevente
      string project, //progetto(RAO)
      string dataSetVersion = "1.0", //tipologia dataset
      string iup = "", //iup della prescrizione (es: pratiche lab)
      bool noCheck = false
      );

    /// <summary>
    /// Proxy a visualizza allegati
    /// </summary>
    string PdsPreview(string cda, string projectName, bool deleteButton = false, string xsl = "", bool printButton = false,
      string customButton1 = "", string customButton2 = "", string customButton3 = "");

    string NotificaEvento(string s_nome_evento, string s_dati_xml, string s_rg_regole_stream);

    void Verbose();

    /// <summary>
    /// Inizio ciclo prescrittivo
    /// </summary>
    void InizioCicloPrescrittivo();

    /// <summary>
    /// Fine ciclo prescrittivo
    /// </summary>
    /// <param name="AsyncMode">Indica se l'operazione e async</param>
    void FineCicloPrescrittivo(bool AsyncMode = true);

    bool IsPrescriptionLockedForCicloPrescrittivo(string prescription_id);

    string GetMySostituteIdMwEsa(string userId);

    void GestioneAmbulatori();

    /// <summary>
    /// Imposta una propriatà nel Framework Pdf
    /// </summary>
    /// <param name="key">Chiave della proprietà da impostare</param>
    /// <param name="value">Valore della proprietà</param>
    bool PropertySet(string key, string value);

    /// <summary>
    /// Proxy a finestra configurazione PDS
    /// </summary>
    string Configurazione_pds(bool showGui);

    void ConfiguraBarcodeStampanti();
    void ConfiguraStampanti();
    void ReloadPrintersConfiguration();

    string IsAccessToPatientAllowed(string idPatient); //per controllo stampa cup a carta bianca da spid

    string PrescriptionViewer(string idPatient, string idPrescription, string codiceRegione, string currentUserId, string username, string password);

    string MergePatient(string idUser, string idPatient);

    string LockPatient(string idPatient);
    string UnlockPatient(string idPatient);

    string GetMillewinServerIp();

    void GetAndRegisterAssociatedUsersAddonsAsync(string userId);

    void UpdateDbSchema();

    void LogRequest(string logString, string project, string service, bool bGetUniqueFilename, string fileExt = ".xml");
    void LogResponse(string logString, string project, string service, bool bGetUniqueFilename, string fileExt = ".xml");
    void Log(string logString, string relFileName, bool bGetUniqueFilename);

    string EncryptText(string strText);
    string DecryptText(string strText);
    string Encrypt(string strText, string strEncrKey);
    string Decrypt(string strText, string strEncrKey);

    bool EncryptAttachment(string inFile, string outFile);
    bool DecryptAttachment(string inFile, string outFile);

    /// <summary>
    /// The username suffix defaults to "_uid" here and in the matching setter and getter, so
    /// passing a different suffix in one call but not in another reads or writes a different
    /// username entry.
    /// </summary>
    string[] GetCredenziali(string credentialsId, bool isPinRequired, string codiceFiscaleIntestatarioCredenziali, string codiceFiscaleUtenteMw, string idUtenteMw, string usernameSuffix = "_uid");

    void SetCredenziali(string credentialsId, bool isPinRequired, string codiceFiscaleIntestatarioCredenziali, string codiceFiscaleUtenteMw, string idUtenteMw, string username, string password, string pin, string usernameSuffix = "_uid");
    string GetUsername(string credentialsId, string codiceFiscaleIntestatarioCredenziali, string codiceFiscaleUtenteMw, string idUtenteMw, string usernameSuffix = "_uid");
    void SetUsername(string credentialsId, string codiceFiscaleIntestatarioCredenziali, string codiceFiscaleUtenteMw, string idUtenteMw, string username, string usernameSuffix = "_uid");
    string GetPassword(string credentialsId, string codiceFiscaleIntestatarioCredenziali, string codiceFiscaleUtenteMw, string idUtenteMw);
    void SetPassword(string credentialsId, string codiceFiscaleIntestatarioCredenziali, string codiceFiscaleUtenteMw, string idUtenteMw, string password);
    string GetPin(string credentialsId, string codiceFiscaleIntestatarioCredenziali, string codiceFiscaleUtenteMw, string idUtenteMw);
    void SetPin(string credentialsId, string codiceFiscaleIntestatarioCredenziali, string codiceFiscaleUtenteMw, string idUtenteMw, string pin);
    void LockPassword(string credentialsId, string codiceFiscaleIntestatarioCredenziali, string codiceFiscaleUtenteMw, string idUtenteMw);
    void DeletePassword(string credentialsId, string codiceFiscaleIntestatarioCredenziali, string codiceFiscaleUtenteMw, string idUtenteMw);

    /// <summary>
    /// The chosen address comes back through the out parameter; the bool result is returned
    /// separately.
    /// </summary>
    bool GetContactAddress(
      string message,
      string messageToUseIfNoValidAddress,
      string title,
      string contactTypeTag,
      string xmlPublImpegnativa,
      int silent,
      bool askToSave,
      out string selectedAddress,
      string buttonOkText = "Ok",
      string buttonCancelText = "Cancel",
      string defaultAddress = "",
      int textBoxLength = 250
    );

    /// <summary>
    /// Byte arrays are passed as object so COM clients can pass a VARIANT holding a byte array.
    /// </summary>
    byte[] PdfToPdfA3Converter(object pdfByteArray);
    string[] PdfA3_ExtractEmbeddedFiles(object pdfByteArray);
    /// <summary>
    /// The three injection arrays are passed as object and matched by position.
    /// </summary>
    byte[] PdfA3_InjectEmbeddedFiles(object pdfByteArray, object FileNameArrayToInject, object FileDescriptionArrayToInject, object base64FileContentArrayToInject);

    byte[] HtmlToPdfA3(object htmlByteArray);
    byte[] XmlToPdfA3(object xmlByteArray, string xsltFile);

    byte[] HtmlToPdfA2(object htmlByteArray);
    byte[] XmlToPdfA2(object xmlByteArray, string xsltFile);

    //Tipologia Documento
    string GetFseDictionary(string dictionaryName);
    string GetTypeCodeValue(string code);
    string GetTypeCodeKey(string description);

    //Unità Operativa
    string GetClassCodeValue(string code);
    string GetClassCodeKey(string description);

    //Disciplina Erogante
    string GetPracticeSettingCodeValue(string code);
    string GetPracticeSettingCodeKey(string description);

    //Attività Clinica
    string GetActiveTypeCodeValue(string code);
    string GetActiveTypeCodeKey(string description);

    //Accordi Aziendali
    string GetManagedTypeCodeValue(string code);
    string GetManagedTypeCodeKey(string description);

    // visibilita' del documento        
    string GetVisibilitySettings(string docConfidentiality, bool updateRiservatezza);

    #region Mailing : Mail Massiva

    /// <summary>
    /// Ritorna medici associati e controlli licenza.
    /// </summary>
    string SendMailBulk(string userId, string jsonPazienti, string strSubject, string strBody, string filtro, string attachBase64, string attachName);

    /// <summary>
    /// DatiPerTabellaMedico
    /// </summary>
    string MailStatus(string cfMedico);

    /// <summary>
    /// DatiSinteticiStato
    /// </summary>
    string MailReport(string cfMedico, string id, string status, string dataInizio, string dataFine);

    #endregion

    #region Medical Algorithms : API
    /// <param name="algorithmId">ID of the algorithm.</param>
    /// <param name="jsonParameters">A JSON serialized list of field names and their respective values to be evaluated by the algorithm.</param>
    /// <param name="callerId">Id of the calling algorithm (empty if the algorithm is alone)</param>
    /// <returns>This function returns a JSON serialized list of ReturnCallStatus entity. Empty in the case of no response.</returns>
    string CallAndCheckMA(string algorithmId, string jsonParameters, string callerId);
    #endregion

    #region Medical Algorithms : Terminology utility
    /// <summary>
    /// When regione is omitted, null is passed.
    /// </summary>
    string GetAnalitaMw(string codiceLoinc, string regione = null);

    /// <returns>Il padre medico-wincenter da inviare a PotteryServer.</returns>
    string GetPadreMw(string allAnalitaResultsJson, string regione);
    #endregion
  }
}
