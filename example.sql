-- The ERP's part, as an example: the gateway's address (_Params row 14001) and one sick-leave
-- query in the log (VS, the three certificates, the period). The certificates are files in the
-- program's folder made by stubs/make-certs.sh: the gateway's public one, the company's with its
-- password, and the company's public one as base64 text, to which the answer is encrypted.
INSERT INTO [_Params] ([paramCode], [paramValText]) VALUES (14001, 'http://127.0.0.1:8089/vrep');
INSERT INTO [sszSOLVODEXLog] ([solvodexDatum], [solvodexJeChyba], [solvodexVS], [solvodexCert1], [solvodexCert2], [solvodexCert3], [solvodexPozDatumOd], [solvodexPozDatumDo], [solvodexTyp])
VALUES (CURRENT_TIMESTAMP, 0, '12345678', 'vrep.cer', 'firma.pfx;heslo', 'firma.b64', '2024-02-01', '2024-02-29', 1);
