-- Host-side data that a run needs: a doctor, his secretary, a doctor of region 080 (CUP booking with cancellation),
-- two patients (one with a duplicate to merge).
-- Applied by examples/host/seed.sh after db/setup.sh.
INSERT INTO utenti (id, username, password, nome, cognome, codice_fiscale, tipo, qualifica, codice_regione, codice_asl)
VALUES ('M001', 'rossi', 'rossi', 'Mario', 'Rossi', 'RSSMRA60A01H501U', 'Medico', 'MMG', '050', '103'),
       ('S001', 'bianchi', 'bianchi', 'Anna', 'Bianchi', 'BNCNNA70A41H501X', 'Segretaria', 'Segretaria', '050', '103'),
       ('M003', 'gialli', 'gialli', 'Paolo', 'Gialli', 'GLLPLA65C03A944K', 'Medico', 'MMG', '080', '101')
ON CONFLICT (id) DO NOTHING;
INSERT INTO figure (codice_medico, codice_utente, tipo_utente)
VALUES ('M001', 'S001', 'Segretaria')
ON CONFLICT DO NOTHING;
INSERT INTO pazienti (codice, pa_medi, pa_cogn, pa_nome, pa_codfisc, pa_email, pa_cell)
VALUES ('P001', 'M001', 'Verdi', 'Giuseppe', 'VRDGPP50A01H501Z', 'giuseppe.verdi@example.org', '3331234567'),
       ('P002', 'M001', 'Neri', 'Luisa', 'NRELSU55B41H501Y', NULL, NULL),
       ('P003', 'M001', 'Verdi', 'Giuseppe', 'VRDGPP50A01H501Z', NULL, NULL)
ON CONFLICT (codice) DO NOTHING;
