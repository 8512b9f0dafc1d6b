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
