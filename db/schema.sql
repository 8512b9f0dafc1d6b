-- Schema of the Millewin/PDS database (PostgreSQL) in its plainest working form: the tables that the
-- data access in stubs/ (MilleBridge, DAO, DAO_BASE) and the SQL written in src/ use.
-- Ids of users and patients are stored as Millewin codes (IdStr); the queue keeps the ids as the
-- host program passes them. Idempotent: it can be applied again on an existing database.

-- Users of Millewin (doctors, secretaries, substitutes, ...). tipo is the name of TipoUtente.
CREATE TABLE IF NOT EXISTS utenti (
    id                          varchar(64)  PRIMARY KEY,
    username                    varchar(64)  UNIQUE,
    password                    varchar(128),
    nome                        varchar(100),
    cognome                     varchar(100),
    codice_fiscale              varchar(16),
    tipo                        varchar(40)  NOT NULL DEFAULT 'Medico',
    qualifica                   varchar(40),
    codice_regione              varchar(3),
    codice_asl                  varchar(3),
    ospite                      boolean      NOT NULL DEFAULT false,
    sostituto_attuale           varchar(64),
    default_printer_demat       varchar(255),
    default_printer_demat_coll  varchar(255),
    rrsnet_username             varchar(100),
    rrsnet_password             varchar(255),
    new_rrs_enabled             boolean      NOT NULL DEFAULT false
);

-- Figures: a user (codice_utente) linked to a doctor (codice_medico), with the collaborator's printers.
CREATE TABLE IF NOT EXISTS figure (
    codice_medico  varchar(64)  NOT NULL,
    codice_utente  varchar(64)  NOT NULL,
    tipo_utente    varchar(40)  NOT NULL,
    prn_red        varchar(255),
    prn_white      varchar(255),
    prn_prom       varchar(255),
    PRIMARY KEY (codice_medico, codice_utente)
);

-- Per-user options (e.g. mail_promemoria_in_chiaro).
CREATE TABLE IF NOT EXISTS user_opzioni (
    user_id  varchar(64)  NOT NULL,
    opzione  varchar(100) NOT NULL,
    valore   text,
    PRIMARY KEY (user_id, opzione)
);

-- Options of the host program (Millewin) by kind (TipoOpzione, e.g. Sessione) and user ('' = the
-- whole practice), e.g. STAMPANTI\TAR, STAMPANTI\fasciac, PSSP_RRS_9.
CREATE TABLE IF NOT EXISTS opzioni (
    tipo     varchar(20)  NOT NULL,
    utente   varchar(64)  NOT NULL DEFAULT '',
    chiave   varchar(200) NOT NULL,
    valore   text,
    PRIMARY KEY (tipo, utente, chiave)
);

-- Properties of Millewin by section, key and region ('' = national value).
CREATE TABLE IF NOT EXISTS mw_properties (
    sezione  varchar(64)  NOT NULL DEFAULT '',
    chiave   varchar(200) NOT NULL,
    regione  varchar(10)  NOT NULL DEFAULT '',
    valore   text,
    PRIMARY KEY (sezione, chiave, regione)
);

-- Patients. pa_medi is the patient's doctor; a merged patient points at the surviving one.
CREATE TABLE IF NOT EXISTS pazienti (
    codice           varchar(64)  PRIMARY KEY,
    pa_medi          varchar(64),
    pa_cogn          varchar(100),
    pa_nome          varchar(100),
    pa_codfisc       varchar(16),
    pa_email         varchar(255),
    pa_cell          varchar(30),
    pa_data_decesso  timestamp,
    pa_accorpato_in  varchar(64)
);
CREATE INDEX IF NOT EXISTS pazienti_codfisc_idx ON pazienti (pa_codfisc);

-- The prescription queue. status is the number of PrescriptionStatus.
CREATE TABLE IF NOT EXISTS app_queue (
    id                 varchar(64)  PRIMARY KEY,
    data_ext           text,
    data_int           text,
    patient_id         varchar(64),
    prescription_id    varchar(64),
    receiver_id        varchar(64),
    sender_id          varchar(64),
    status             integer      NOT NULL DEFAULT 0,
    date_upd           timestamp    NOT NULL DEFAULT now(),
    time_last          timestamp    NOT NULL DEFAULT now(),
    print_buffer       text,
    dataset_version    varchar(10),
    project_name       varchar(64),
    printed            boolean      NOT NULL DEFAULT false,
    printed_by_sender  boolean      NOT NULL DEFAULT false,
    concessossn        varchar(2),
    titolarecf         varchar(16),
    titolarenome       varchar(200),
    iup                varchar(64),
    nre                varchar(64),
    note               text,
    info               text
);
CREATE INDEX IF NOT EXISTS app_queue_prescription_idx ON app_queue (prescription_id);
CREATE INDEX IF NOT EXISTS app_queue_receiver_idx ON app_queue (receiver_id, status);

-- Extended values of a Millewin prescription (impegnativa), e.g. PROTOCOLLO = ANNULLATA.
CREATE TABLE IF NOT EXISTS impegnative_ext (
    patient_id       varchar(64)  NOT NULL,
    prescription_id  varchar(64)  NOT NULL,
    chiave           varchar(64)  NOT NULL,
    valore           text,
    PRIMARY KEY (patient_id, prescription_id, chiave)
);

-- Notes of the patient's virtual record (cartella virtuale), e.g. "Inviato a OneEmergenza".
CREATE TABLE IF NOT EXISTS cart_virtual (
    id              serial       PRIMARY KEY,
    codice          varchar(64)  NOT NULL,
    virtual_sub_id  varchar(64),
    valore          text,
    id_utente       varchar(64),
    data            timestamp    NOT NULL DEFAULT now()
);

-- Texts of Millewin (prescription pads and templates) read by the printer configuration.
CREATE TABLE IF NOT EXISTS mille_testi (
    rowid       serial       PRIMARY KEY,
    tipo        varchar(20)  NOT NULL,
    titolo      varchar(200) NOT NULL,
    testo       text,
    biblioteca  integer      NOT NULL DEFAULT 0
);

-- MilleBridge synchronisation queue by patient (hex id, IdEsa): direction S(end)/R(eceive), status P(ending)/D(one)/E(rror).
CREATE TABLE IF NOT EXISTS sync_queue (
    id          serial       PRIMARY KEY,
    patient_id  varchar(64)  NOT NULL,
    direction   char(1)      NOT NULL,
    status      char(1)      NOT NULL DEFAULT 'P',
    data_ins    timestamp    NOT NULL DEFAULT now()
);
CREATE INDEX IF NOT EXISTS sync_queue_patient_idx ON sync_queue (patient_id);

-- Synchronisation locks (SyncLockType) with their expiry.
CREATE TABLE IF NOT EXISTS sync_lock (
    tipo      varchar(20)  NOT NULL,
    id        varchar(64)  NOT NULL,
    scadenza  timestamp    NOT NULL,
    PRIMARY KEY (tipo, id)
);

-- Add-ons licensed to a user.
CREATE TABLE IF NOT EXISTS addon (
    id_addon   varchar(20)  NOT NULL,
    id_utente  varchar(64)  NOT NULL,
    data_fine  varchar(30),
    PRIMARY KEY (id_addon, id_utente)
);

-- Mails handed to the mail gateway stand-in (MessageDispatcherLogic); id_invio groups one bulk send.
CREATE TABLE IF NOT EXISTS mail_inviate (
    id            serial       PRIMARY KEY,
    id_invio      varchar(36)  NOT NULL,
    cf_medico     varchar(16),
    mittente      varchar(255),
    destinatario  varchar(255) NOT NULL,
    oggetto       text,
    filtro        text,
    stato         varchar(20)  NOT NULL DEFAULT 'INVIATA',
    errore        text,
    data_invio    timestamp    NOT NULL DEFAULT now()
);

-- Options of the rules engine (RGRegole): a rule gives valore in its region ('' = all) and context
-- ('' = all, e.g. sms=true), for any code or only when one of the codes (comma list) is in play.
CREATE TABLE IF NOT EXISTS rg_regole (
    id        serial       PRIMARY KEY,
    nome      varchar(100) NOT NULL,
    regione   varchar(10)  NOT NULL DEFAULT '',
    contesto  varchar(100) NOT NULL DEFAULT '',
    codici    text         NOT NULL DEFAULT '',
    valore    text
);
CREATE INDEX IF NOT EXISTS rg_regole_nome_idx ON rg_regole (nome);

-- Dictionaries of the FSE (electronic health record) document metadata: dizionario is TypeCode
-- (tipologia documento, LOINC), ClassCode, PracticeSettingCode (disciplina), ActiveTypeCode
-- (attività clinica), ManagedTypeCode (regime di erogazione).
CREATE TABLE IF NOT EXISTS fse_dizionari (
    dizionario   varchar(40)  NOT NULL,
    codice       varchar(40)  NOT NULL,
    descrizione  text         NOT NULL,
    PRIMARY KEY (dizionario, codice)
);
INSERT INTO fse_dizionari (dizionario, codice, descrizione) VALUES
    ('TypeCode', '57833-6', 'Prescrizione farmaceutica'),
    ('TypeCode', '57832-8', 'Prescrizione per prestazioni diagnostiche o specialistiche'),
    ('TypeCode', '57829-4', 'Prescrizione per prodotti o apparecchiature mediche'),
    ('TypeCode', '29304-3', 'Erogazione farmaceutica'),
    ('TypeCode', '11502-2', 'Referto di laboratorio'),
    ('TypeCode', '11488-4', 'Referto specialistico'),
    ('TypeCode', '68604-8', 'Referto di radiologia'),
    ('TypeCode', '11526-1', 'Referto di anatomia patologica'),
    ('TypeCode', '34105-7', 'Lettera di dimissione ospedaliera'),
    ('TypeCode', '18842-5', 'Lettera di dimissione non ospedaliera'),
    ('TypeCode', '59258-4', 'Verbale di pronto soccorso'),
    ('TypeCode', '60591-5', 'Profilo sanitario sintetico'),
    ('TypeCode', '87273-9', 'Scheda della singola vaccinazione'),
    ('TypeCode', '82593-5', 'Certificato vaccinale'),
    ('ClassCode', 'WOR', 'Documento di workflow'),
    ('ClassCode', 'REF', 'Referto'),
    ('ClassCode', 'LDO', 'Lettera di dimissione ospedaliera'),
    ('ClassCode', 'RIC', 'Richiesta'),
    ('ClassCode', 'SUM', 'Sommario'),
    ('ClassCode', 'TAC', 'Taccuino'),
    ('ClassCode', 'PRS', 'Prescrizione'),
    ('ClassCode', 'PRE', 'Prestazioni'),
    ('ClassCode', 'ESE', 'Esenzione'),
    ('ClassCode', 'PDC', 'Piano di cura'),
    ('ClassCode', 'VAC', 'Vaccino'),
    ('ClassCode', 'CER', 'Certificato per DGC'),
    ('ClassCode', 'VRB', 'Verbale'),
    ('PracticeSettingCode', 'AD_PSC001', 'Allergologia'),
    ('PracticeSettingCode', 'AD_PSC002', 'Day Hospital'),
    ('PracticeSettingCode', 'AD_PSC003', 'Anatomia e istologia patologica'),
    ('PracticeSettingCode', 'AD_PSC008', 'Cardiologia'),
    ('PracticeSettingCode', 'AD_PSC009', 'Chirurgia generale'),
    ('PracticeSettingCode', 'AD_PSC018', 'Ematologia'),
    ('PracticeSettingCode', 'AD_PSC019', 'Malattie endocrine, del ricambio e della nutrizione'),
    ('PracticeSettingCode', 'AD_PSC021', 'Geriatria'),
    ('PracticeSettingCode', 'AD_PSC024', 'Malattie infettive e tropicali'),
    ('PracticeSettingCode', 'AD_PSC026', 'Medicina generale'),
    ('PracticeSettingCode', 'AD_PSC029', 'Nefrologia'),
    ('PracticeSettingCode', 'AD_PSC032', 'Neurologia'),
    ('PracticeSettingCode', 'AD_PSC034', 'Oculistica'),
    ('PracticeSettingCode', 'AD_PSC036', 'Ortopedia e traumatologia'),
    ('PracticeSettingCode', 'AD_PSC037', 'Ostetricia e ginecologia'),
    ('PracticeSettingCode', 'AD_PSC038', 'Otorinolaringoiatria'),
    ('PracticeSettingCode', 'AD_PSC039', 'Pediatria'),
    ('PracticeSettingCode', 'AD_PSC040', 'Psichiatria'),
    ('PracticeSettingCode', 'AD_PSC043', 'Urologia'),
    ('PracticeSettingCode', 'AD_PSC052', 'Dermatologia'),
    ('PracticeSettingCode', 'AD_PSC058', 'Gastroenterologia'),
    ('PracticeSettingCode', 'AD_PSC064', 'Oncologia'),
    ('PracticeSettingCode', 'AD_PSC068', 'Pneumologia'),
    ('PracticeSettingCode', 'AD_PSC069', 'Radiologia'),
    ('PracticeSettingCode', 'AD_PSC071', 'Reumatologia'),
    ('ActiveTypeCode', 'PHR', 'Personal Health Record Update'),
    ('ActiveTypeCode', 'CON', 'Consulto'),
    ('ActiveTypeCode', 'DIS', 'Discharge'),
    ('ActiveTypeCode', 'ERP', 'Erogazione Prestazione Prenotata'),
    ('ActiveTypeCode', 'SistemaTS', 'Documenti sistema TS'),
    ('ActiveTypeCode', 'INI', 'Documenti INI'),
    ('ActiveTypeCode', 'PN-DGC', 'Documenti PN-DGC'),
    ('ActiveTypeCode', 'OBS', 'Documento stato di salute'),
    ('ManagedTypeCode', 'SSN', 'Regime SSN'),
    ('ManagedTypeCode', 'SSR', 'Regime SSR'),
    ('ManagedTypeCode', 'INPATIENT', 'Regime di ricovero'),
    ('ManagedTypeCode', 'NOSSN', 'Regime privato'),
    ('ManagedTypeCode', 'DONOR', 'Regime donatori')
ON CONFLICT DO NOTHING;

-- Lab analytes of Millewin by LOINC code; codice_padre is the analyte (panel) that groups it;
-- regione '' = all regions.
CREATE TABLE IF NOT EXISTS analiti_mw (
    codice        varchar(20)  NOT NULL,
    regione       varchar(10)  NOT NULL DEFAULT '',
    descrizione   text         NOT NULL,
    codice_loinc  varchar(20),
    codice_padre  varchar(20),
    PRIMARY KEY (codice, regione)
);
INSERT INTO analiti_mw (codice, descrizione, codice_loinc, codice_padre) VALUES
    ('90.62.2', 'Emocromo: Hb, GR, GB, HCT, PLT, indici derivati, formula leucocitaria', '58410-2', NULL),
    ('EMO.HB', 'Emoglobina', '718-7', '90.62.2'),
    ('EMO.GR', 'Eritrociti', '789-8', '90.62.2'),
    ('EMO.GB', 'Leucociti', '6690-2', '90.62.2'),
    ('EMO.HCT', 'Ematocrito', '4544-3', '90.62.2'),
    ('EMO.PLT', 'Piastrine', '777-3', '90.62.2'),
    ('90.27.1', 'Glucosio', '2345-7', NULL),
    ('90.16.3', 'Creatinina', '2160-0', NULL),
    ('90.14.3', 'Colesterolo totale', '2093-3', NULL),
    ('90.14.1', 'Colesterolo HDL', '2085-9', NULL),
    ('90.43.2', 'Trigliceridi', '2571-8', NULL)
ON CONFLICT DO NOTHING;
