-- A small sample legacy database, standing in for the legacy SQL Server database (sqlite3 legacy.db < stubs/legacy-sample.sql).
-- Columns carry SQL Server type names, which the stand-in maps to the CLR types SQL Server returns; text is case-insensitive
-- (COLLATE NOCASE) as under SQL Server's default collation; dates 'yyyy-MM-dd HH:mm:ss', bits 0/1. Rows marked FAULT are planted check errors.

CREATE TABLE tblCISSystem (sysJahr smallint NOT NULL);
INSERT INTO tblCISSystem VALUES (2025);

CREATE TABLE tblPersonalkategorie (LfdNr int PRIMARY KEY, KategorieName nvarchar(50) COLLATE NOCASE, Sortierung nvarchar(10) COLLATE NOCASE, Verteilung float NOT NULL);
INSERT INTO tblPersonalkategorie VALUES (1,'Festangestellte','1',1.0),(2,'Auszubildende','2',0.5);

CREATE TABLE tblPersonaldaten (PN nvarchar(10) COLLATE NOCASE PRIMARY KEY, Name nvarchar(50) COLLATE NOCASE, Vorname nvarchar(50) COLLATE NOCASE,
  Titel nvarchar(20) COLLATE NOCASE, DienstbezeichnungName nvarchar(50) COLLATE NOCASE, Arbeitgeber nvarchar(50) COLLATE NOCASE,
  Geschlecht nvarchar(1) COLLATE NOCASE, EMail nvarchar(100) COLLATE NOCASE, Abteilung nvarchar(10) COLLATE NOCASE,
  PersonalkategorieId int NOT NULL, Erziehungsurlaub bit, Teilzeit float NOT NULL, BefristetBis datetime,
  ÄnderungsDatum datetime, ÄnderungsUser nvarchar(50) COLLATE NOCASE);
INSERT INTO tblPersonaldaten VALUES
 ('1001','Muster','Max','Dr.','Referent','Kammer','m','max.muster@example.org','4110',1,0,1.0,NULL,'2024-01-10 09:00:00','mmuster'),
 ('1002','Beispiel','Erika',NULL,'Sachbearbeiterin','Kammer','w','erika.beispiel@example.org','4120',1,1,0.5,NULL,'2024-02-01 10:30:00','Muster, Max'),
 ('1003','Schmidt','Jonas',NULL,'Berater','Kammer','m',NULL,'4210',1,NULL,1.0,'2026-12-31 00:00:00','2024-03-05 08:15:00','DOM\jschmidt'),
 ('1004','Weber','Anna',NULL,'Auszubildende','Kammer',NULL,NULL,'4220',2,0,0.8,'2025-08-31 00:00:00',NULL,NULL);

CREATE TABLE tblHilfen (Anwender nvarchar(50) COLLATE NOCASE PRIMARY KEY, PN nvarchar(10) COLLATE NOCASE);
INSERT INTO tblHilfen VALUES ('mmuster','1001'),('ebeispiel','1002'),('DOM\jschmidt','1003');

CREATE TABLE tblBerechtigungModul (PN nvarchar(10) COLLATE NOCASE NOT NULL, Modul nvarchar(50) COLLATE NOCASE NOT NULL);
INSERT INTO tblBerechtigungModul VALUES ('1001','Administration'),('1001','Controlling'),('1002','Planung'),('1002','Berichtswesen'),('1003','IBL');

-- The parent of a cost centre is KStBereich, a sum row ('S'); '0000' is the all-number.
CREATE TABLE tblKostenstellen (KStNr nvarchar(10) COLLATE NOCASE PRIMARY KEY, Typ nvarchar(1) COLLATE NOCASE, KStName nvarchar(50) COLLATE NOCASE,
  KStKurz nvarchar(20) COLLATE NOCASE, Kommentar ntext COLLATE NOCASE, Bemerkung ntext COLLATE NOCASE, KStBereich nvarchar(10) COLLATE NOCASE,
  PN nvarchar(10) COLLATE NOCASE, Bereich smallint NOT NULL, Hide bit, Gesperrt bit, ZumBuchenGesperrt bit, Aktuell bit NOT NULL,
  ÄnderungsDatum datetime, ÄnderungsUser nvarchar(50) COLLATE NOCASE);
INSERT INTO tblKostenstellen VALUES
 ('0000','S','Alle Kostenstellen','Alle',NULL,NULL,NULL,NULL,0,NULL,NULL,NULL,1,'2020-01-01 00:00:00','mmuster'),
 ('4000','S','Kammer gesamt','Gesamt',NULL,NULL,NULL,NULL,0,NULL,NULL,NULL,1,'2020-01-01 00:00:00','mmuster'),
 ('4100','S','Zentrale Dienste','ZD',NULL,NULL,'4000',NULL,1,NULL,NULL,NULL,1,'2020-01-01 00:00:00','Muster, Max'),
 ('4110','B','Personal','Pers','Personalabteilung',NULL,'4100','1001',1,0,0,0,1,'2023-05-02 11:00:00','Muster, Max'),
 ('4120','B','Finanzen','Fin',NULL,'Buchhaltung','4100','1002',1,0,0,0,1,'2023-05-02 11:00:00','ebeispiel'),
 ('4200','s','Beratung','Ber',NULL,NULL,'4000',NULL,2,NULL,NULL,NULL,1,'2020-01-01 00:00:00','mmuster'),
 ('4210','B','Gründungsberatung','Gründ',NULL,NULL,'4200','1003',2,0,0,0,1,'2023-06-01 08:00:00','DOM\jschmidt'),
 ('4220','b','Innovationsberatung','Innov',NULL,NULL,'4200','1003',2,1,1,0,1,'2023-06-01 08:00:00','Schmidt, Jonas'),
 ('4230','B','Außenstelle (aufgelöst)','Außen',NULL,NULL,'4200','1003',2,0,0,1,0,'2024-06-30 17:00:00','Schmidt, Jonas');

-- 'S' rows (Kontengruppen) are parents of the rows their numbers prefix; '00000' is the all-number.
CREATE TABLE tblKostenarten (KArtNr nvarchar(10) COLLATE NOCASE PRIMARY KEY, Typ nvarchar(1) COLLATE NOCASE, KArtName nvarchar(50) COLLATE NOCASE,
  InterneHinweise ntext COLLATE NOCASE, Beschreibung ntext COLLATE NOCASE, Hinweise ntext COLLATE NOCASE, Abgrenzung ntext COLLATE NOCASE,
  StandardBuchungsText nvarchar(100) COLLATE NOCASE, Beispiele ntext COLLATE NOCASE, KSt nvarchar(100) COLLATE NOCASE,
  Bilanzposition nvarchar(10) COLLATE NOCASE, Finanzposition nvarchar(10) COLLATE NOCASE, PlanVerteilung nvarchar(50) COLLATE NOCASE,
  Bemerkung ntext COLLATE NOCASE, ReWe bit NOT NULL, ArtikelPlanung bit NOT NULL, KTrRelevanz smallint NOT NULL, Aktuell bit NOT NULL,
  ÄnderungsDatum datetime, ÄnderungsUser nvarchar(50) COLLATE NOCASE);
INSERT INTO tblKostenarten VALUES
 ('00000','S','Alle Kostenarten',NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,'Winter',NULL,0,0,1,1,'2020-01-01 00:00:00','mmuster'),
 ('5','S','Erträge',NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,'Winter',NULL,0,0,1,1,'2020-01-01 00:00:00','mmuster'),
 ('51100','B','Gebühren',NULL,'Gebühreneinnahmen',NULL,NULL,'Gebühr',NULL,NULL,'311',NULL,'Sommer',NULL,0,0,1,1,'2022-01-01 00:00:00','mmuster'),
 ('6','S','Aufwendungen',NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,'Winter',NULL,0,0,1,1,'2020-01-01 00:00:00','mmuster'),
 ('61','S','Personalaufwand',NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,'Winter',NULL,0,0,1,1,'2020-01-01 00:00:00','mmuster'),
 ('61100','B','Gehälter','nur Festangestellte','Gehälter und Zulagen','monatlich','ohne Aushilfen','Gehalt','Tarifgehalt','4110, 4120','41','42','Winter',NULL,1,0,1,1,'2022-01-01 00:00:00','Muster, Max'),
 ('61200','B','Sozialabgaben',NULL,NULL,NULL,NULL,NULL,NULL,NULL,'41',NULL,'Winter',NULL,1,0,0,1,'2022-01-01 00:00:00','ebeispiel'),
 ('62','S','Sachaufwand',NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,'Winter',NULL,0,0,1,1,'2020-01-01 00:00:00','mmuster'),
 ('62100','B','Interne Leistungen',NULL,NULL,NULL,NULL,'Umlage',NULL,NULL,'42',NULL,'Winter',NULL,0,0,1,1,'2022-01-01 00:00:00','mmuster'),
 ('62200','B','Druck und Material',NULL,NULL,NULL,NULL,NULL,NULL,NULL,'42',NULL,'Sommer',NULL,0,1,2,1,'2022-01-01 00:00:00','mmuster'),
 ('63','S','Altkonten',NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,'Winter',NULL,0,0,1,0,'2023-12-31 12:00:00','Beispiel, Erika'),
 ('63100','B','Altkonto',NULL,NULL,NULL,NULL,NULL,NULL,NULL,'42',NULL,'Winter',NULL,0,0,1,0,'2023-12-31 12:00:00','Beispiel, Erika');

CREATE TABLE tblSaisonkurven (Bezeichnung nvarchar(50) COLLATE NOCASE, Verteilung float NOT NULL, MonatNr nvarchar(2) COLLATE NOCASE,
  ÄnderungsDatum datetime, ÄnderungsUser nvarchar(50) COLLATE NOCASE);
INSERT INTO tblSaisonkurven SELECT 'Winter',12.5,column1,'2021-01-01 00:00:00','mmuster' FROM (VALUES ('1'),('2'),('3'),('4'),('9'),('10'),('11'),('12'));
INSERT INTO tblSaisonkurven SELECT 'Sommer',column1,column2,'2021-01-01 00:00:00','ebeispiel' FROM (VALUES (0,'1'),(25,'5'),(25,'6'),(25,'7'),(25,'8'));

CREATE TABLE tblBilanzposition (Bilanzposition nvarchar(10) COLLATE NOCASE PRIMARY KEY, Typ nvarchar(1) COLLATE NOCASE,
  Bezeichnung nvarchar(100) COLLATE NOCASE, Präfix nvarchar(10) COLLATE NOCASE, Bemerkung ntext COLLATE NOCASE, Kontengruppe nvarchar(20) COLLATE NOCASE,
  Anzeigen bit NOT NULL, Soll bit NOT NULL, Aktuell bit, ÄnderungsDatum datetime, ÄnderungsUser nvarchar(50) COLLATE NOCASE);
INSERT INTO tblBilanzposition VALUES
 ('1','S','Aktiva','A',NULL,NULL,1,1,1,'2021-01-01 00:00:00','mmuster'),
 ('11','B','Anlagevermögen','A.I',NULL,'0',1,1,1,'2021-01-01 00:00:00','mmuster'),
 ('2','S','Passiva','P',NULL,NULL,1,0,1,'2021-01-01 00:00:00','mmuster'),
 ('21','B','Eigenkapital','P.I',NULL,'2',1,0,1,'2021-01-01 00:00:00','mmuster'),
 ('3','S','Erträge',NULL,NULL,NULL,1,0,1,'2021-01-01 00:00:00','mmuster'),
 ('31','S','Umsatzerlöse','1.',NULL,NULL,1,0,1,'2021-01-01 00:00:00','mmuster'),
 ('311','B','Gebühren','1.a',NULL,'5',1,0,1,'2021-01-01 00:00:00','mmuster'),
 ('4','S','Aufwendungen',NULL,NULL,NULL,1,1,1,'2021-01-01 00:00:00','mmuster'),
 ('41','B','Personalaufwand','3.',NULL,'6',1,1,1,'2021-01-01 00:00:00','mmuster'),
 ('42','B','Sachaufwand','4.','inkl. Umlagen','6',1,1,1,'2021-01-01 00:00:00','mmuster'),
 ('43','B','Abschreibungen (alt)','5.',NULL,'6',0,1,0,'2023-12-31 12:00:00','Muster, Max'),
 ('5','S','Betriebsergebnis',NULL,NULL,NULL,1,0,1,'2021-01-01 00:00:00','mmuster'),
 ('6','S','Jahresergebnis',NULL,NULL,NULL,1,0,1,'2021-01-01 00:00:00','mmuster'),
 ('8','X','Statistik',NULL,NULL,NULL,0,0,1,'2021-01-01 00:00:00','mmuster');

CREATE TABLE tblFinanzposition (Finanzposition nvarchar(10) COLLATE NOCASE PRIMARY KEY, Typ nvarchar(1) COLLATE NOCASE,
  Bezeichnung nvarchar(100) COLLATE NOCASE, Präfix nvarchar(10) COLLATE NOCASE, Bemerkung ntext COLLATE NOCASE, Vorzeichen nvarchar(3) COLLATE NOCASE,
  Anzeigen bit NOT NULL, Aktuell bit, ÄnderungsDatum datetime, ÄnderungsUser nvarchar(50) COLLATE NOCASE);
INSERT INTO tblFinanzposition VALUES
 ('1','S','Einzahlungen','I',NULL,'+',1,1,'2021-01-01 00:00:00','mmuster'),
 ('10','B','Gebühreneinzahlungen','1.',NULL,'+',1,1,'2021-01-01 00:00:00','mmuster'),
 ('11','B','Beitragseinzahlungen','2.',NULL,'+',1,1,'2021-01-01 00:00:00','mmuster'),
 ('2','S','Auszahlungen','II',NULL,'-',1,1,'2021-01-01 00:00:00','mmuster'),
 ('21','B','Personalauszahlungen','3.',NULL,'-',1,1,'2021-01-01 00:00:00','mmuster'),
 ('22','B','Sachauszahlungen','4.',NULL,'+/-',1,1,'2021-01-01 00:00:00','mmuster'),
 ('23','B','Sonstige Auszahlungen (alt)','5.',NULL,'-',0,0,'2023-12-31 12:00:00','ebeispiel'),
 ('90','S','Saldo laufende Tätigkeit','III',NULL,'=',1,1,'2021-01-01 00:00:00','mmuster'),
 ('99','S','Finanzmittelbestand','IV',NULL,'=',1,1,'2021-01-01 00:00:00','mmuster');

-- Inhalt must equal a member name of Finanzpositionszuordnung.ZuordnungInhalt (case-sensitive).
CREATE TABLE tblFinanzpositionsZuordnung (Finanzposition nvarchar(10) COLLATE NOCASE NOT NULL, KArtNr nvarchar(10) COLLATE NOCASE NOT NULL,
  Inhalt nvarchar(20) COLLATE NOCASE, VZUmkehr bit NOT NULL);
INSERT INTO tblFinanzpositionsZuordnung VALUES ('10','51100','Saldo',1),('21','61100','Saldo',0),('22','62100','Soll',0);

CREATE TABLE tblSteuerschlüssel (Steuerschlüssel int PRIMARY KEY, Bezeichnung nvarchar(50) COLLATE NOCASE, Steuersatz float NOT NULL);
INSERT INTO tblSteuerschlüssel VALUES (1,'Regelsteuersatz',0.19),(2,'Ermäßigter Steuersatz',0.07),(3,'Steuerfrei',0);

CREATE TABLE tblGeschäftsfelder (GFNr nvarchar(10) COLLATE NOCASE PRIMARY KEY, Typ nvarchar(1) COLLATE NOCASE, GFName nvarchar(100) COLLATE NOCASE,
  Beschreibung ntext COLLATE NOCASE, Rahmenbedingungen ntext COLLATE NOCASE, AnforderungenAnIHK ntext COLLATE NOCASE,
  AnforderungenAnKSt ntext COLLATE NOCASE, Leitbildbezug ntext COLLATE NOCASE, Bemerkung ntext COLLATE NOCASE, Aktuell bit NOT NULL,
  ÄnderungsDatum datetime, ÄnderungsUser nvarchar(50) COLLATE NOCASE);
INSERT INTO tblGeschäftsfelder VALUES
 ('000000','S','Alle Geschäftsfelder',NULL,NULL,NULL,NULL,NULL,NULL,1,'2020-01-01 00:00:00','mmuster'),
 ('100000','S','Wirtschaftsförderung','Förderung der regionalen Wirtschaft',NULL,NULL,NULL,'Leitbild 1',NULL,1,'2021-01-01 00:00:00','mmuster'),
 ('110000','S','Gründung',NULL,'Gesetzlicher Auftrag',NULL,NULL,NULL,NULL,1,'2021-01-01 00:00:00','Muster, Max'),
 ('120000','s','Innovation',NULL,NULL,NULL,NULL,NULL,'neu',1,'2021-01-01 00:00:00','Muster, Max'),
 ('200000','S','Bildung (eingestellt)',NULL,NULL,NULL,NULL,NULL,NULL,0,'2024-06-30 17:00:00','ebeispiel');

CREATE TABLE tblLeistungstypen (LeistungstypNr int PRIMARY KEY, LeistungstypName nvarchar(100) COLLATE NOCASE, Sortierung int);
INSERT INTO tblLeistungstypen VALUES (1,'Pflichtaufgabe',1),(2,'Freiwillige Aufgabe',2),(3,'Hoheitliche Aufgabe',3);

CREATE TABLE tblKostenträger (KTrNr nvarchar(10) COLLATE NOCASE PRIMARY KEY, Typ nvarchar(1) COLLATE NOCASE, KTrName nvarchar(100) COLLATE NOCASE,
  KStNr nvarchar(10) COLLATE NOCASE, PN nvarchar(10) COLLATE NOCASE, GFNr nvarchar(10) COLLATE NOCASE, Leistungstyp int,
  Beschreibung ntext COLLATE NOCASE, Abgrenzung ntext COLLATE NOCASE, InternerHinweis ntext COLLATE NOCASE, Rechtsgrundlage ntext COLLATE NOCASE,
  Zielgruppe ntext COLLATE NOCASE, Wettbewerbssituation ntext COLLATE NOCASE, Qualitätsstandards ntext COLLATE NOCASE,
  Mengenbeschreibung ntext COLLATE NOCASE, Ziel ntext COLLATE NOCASE, Fazitbeschreibung ntext COLLATE NOCASE, Preispolitik ntext COLLATE NOCASE,
  StatusText ntext COLLATE NOCASE, Bemerkung ntext COLLATE NOCASE, Fazit nvarchar(50) COLLATE NOCASE, Status nvarchar(50) COLLATE NOCASE,
  Mengen int, Wettbewerb bit, InhaltModifizieren bit, Beratung bit, StatusDatum datetime, Preisanpassung int,
  Gesperrt bit, ZumBuchenGesperrt bit, Aktuell bit NOT NULL, ÄnderungsDatum datetime, ÄnderungsUser nvarchar(50) COLLATE NOCASE);
INSERT INTO tblKostenträger VALUES
 ('000000','S','Alle Kostenträger',NULL,'1001',NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,
  NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,1,'2020-01-01 00:00:00','mmuster'),
 ('100001','B','Standortpolitik',NULL,'1001','100000',1,'Stellungnahmen',NULL,NULL,'IHKG §1','Mitglieder',NULL,NULL,NULL,'Standort stärken',
  NULL,NULL,NULL,NULL,NULL,NULL,12,0,0,1,'2023-03-15 00:00:00',0,0,0,1,'2023-03-15 10:00:00','Muster, Max'),
 ('110001','B','Existenzgründungsberatung','4210','1003','110000',1,'Beratung von Gründern','ohne Finanzierung',NULL,NULL,'Gründer',
  'private Berater','Erstgespräch binnen 2 Wochen','Beratungen',NULL,NULL,'kostenfrei','läuft',NULL,'positiv','aktiv',250,1,0,1,
  '2023-03-15 00:00:00',1,0,0,1,'2023-03-15 10:00:00','DOM\jschmidt'),
 ('120001','b','Innovationsberatung','4220','1003','120000',2,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,
  NULL,40,0,1,0,NULL,NULL,1,0,1,'2023-04-01 10:00:00','Schmidt, Jonas'),
 ('200001','B','Seminare (eingestellt)','4210','1002','200000',2,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,
  NULL,NULL,0,0,0,0,NULL,NULL,0,0,0,'2024-06-30 17:00:00','ebeispiel');

CREATE TABLE tblLeistungsgruppen (Untergruppe nvarchar(50) COLLATE NOCASE, Leistungsgruppe nvarchar(50) COLLATE NOCASE, Bemerkung ntext COLLATE NOCASE,
  Sortierung int, Aktuell bit NOT NULL, ÄnderungsDatum datetime, ÄnderungsUser nvarchar(50) COLLATE NOCASE);
INSERT INTO tblLeistungsgruppen VALUES
 ('Gründung','Beratung',NULL,1,1,'2022-01-01 00:00:00','mmuster'),
 ('Innovation','Beratung','inkl. Förderprogramme',2,1,'2022-01-01 00:00:00','ebeispiel'),
 ('Seminare','Bildung',NULL,3,0,'2024-06-30 17:00:00','ebeispiel');

CREATE TABLE tblLeistungsgruppenZuordnung (KTrNr nvarchar(10) COLLATE NOCASE NOT NULL, Untergruppe nvarchar(50) COLLATE NOCASE, Leistungsgruppe nvarchar(50) COLLATE NOCASE);
INSERT INTO tblLeistungsgruppenZuordnung VALUES ('110001','Gründung','Beratung'),('120001','Innovation','Beratung'),('100001','Gründung','Beratung');

CREATE TABLE tblProjekte (ProjektNr nvarchar(10) COLLATE NOCASE PRIMARY KEY, Typ nvarchar(1) COLLATE NOCASE, ProjektName nvarchar(100) COLLATE NOCASE,
  Projektbeschreibung ntext COLLATE NOCASE, Projektpriorität nvarchar(20) COLLATE NOCASE, Projektstatus nvarchar(20) COLLATE NOCASE,
  Projektziel nvarchar(50) COLLATE NOCASE, Qualitätsstandards ntext COLLATE NOCASE, ProjektNotwendigkeit ntext COLLATE NOCASE,
  ProjektNutzen ntext COLLATE NOCASE, Folgekosten ntext COLLATE NOCASE, Prüfbericht ntext COLLATE NOCASE, Abweichung ntext COLLATE NOCASE,
  UmlageKSt nvarchar(10) COLLATE NOCASE, Abhängigkeiten ntext COLLATE NOCASE, Besonderheiten ntext COLLATE NOCASE, Auftraggeber nvarchar(100) COLLATE NOCASE,
  Vertreter nvarchar(10) COLLATE NOCASE, Prüfer nvarchar(10) COLLATE NOCASE, Projektart nvarchar(10) COLLATE NOCASE, Themenfeld nvarchar(50) COLLATE NOCASE,
  Bemerkung ntext COLLATE NOCASE, KTrNr nvarchar(10) COLLATE NOCASE, Projektbereich nvarchar(10) COLLATE NOCASE, KSt nvarchar(10) COLLATE NOCASE,
  Projektleiter nvarchar(10) COLLATE NOCASE, Langzeitprojekt bit NOT NULL, ProjektBeginn datetime, ProjektEnde datetime, Prüfungsdatum datetime,
  Abweichungsdatum datetime, Wirksamkeit float NOT NULL, NBProjekt bit NOT NULL, InProjectManagement bit NOT NULL, Aktuell bit NOT NULL,
  Abgeschlossen bit, Team bit, Leistungstyp int, ÄnderungsDatum datetime, ÄnderungsUser nvarchar(50) COLLATE NOCASE);
INSERT INTO tblProjekte VALUES
 ('000','S','Alle Projekte',NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,
  NULL,NULL,NULL,0,NULL,NULL,NULL,NULL,0,0,0,1,0,0,NULL,'2020-01-01 00:00:00','mmuster'),
 ('100','S','Cluster Digitalisierung','Alle Digitalprojekte',NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,
  NULL,'100000','Digitales',NULL,NULL,NULL,'4110',NULL,0,NULL,NULL,NULL,NULL,0,0,0,1,0,0,NULL,'2023-01-01 00:00:00','mmuster'),
 ('101','B','Mitgliederportal','Neues Portal für Mitglieder','hoch','läuft','Effizienz','barrierefrei','Online-Zugangsgesetz','weniger Papier',
  '10.000 EUR jährlich',NULL,NULL,'4120','IT-Dienstleister',NULL,'Vorstand','1002','1003','110000','Digitales','Pilot',NULL,'100','4110',
  '1001',0,'2024-01-01 00:00:00','2026-12-31 00:00:00','2024-06-30 00:00:00',NULL,0.75,1,1,1,0,1,1,'2024-01-02 09:00:00','Muster, Max'),
 ('102','B','Portalbetrieb',NULL,'mittel','Betrieb',NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,'1001',NULL,NULL,NULL,
  NULL,NULL,'100','4110','1002',1,NULL,NULL,NULL,NULL,0,0,1,1,0,0,2,'2024-01-02 09:00:00','ebeispiel'),
 -- FAULT: not long-term and without start and end (AddLangzeitprojektFlag)
 ('103','B','Ohne Zeitraum',NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,
  NULL,NULL,NULL,'4210','1003',0,NULL,NULL,NULL,NULL,0,0,0,1,0,0,NULL,'2024-02-01 09:00:00','DOM\jschmidt'),
 -- FAULT: long-term but with start and end (RemoveProjektBeginnEnde, RemoveLangzeitprojektFlag)
 ('104','B','Dauerprojekt mit Zeitraum',NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,
  NULL,NULL,NULL,'4220','1003',1,'2023-01-01 00:00:00','2023-12-31 00:00:00',NULL,NULL,0,0,0,1,0,0,NULL,'2023-01-05 09:00:00','Schmidt, Jonas'),
 ('200','S','Cluster Altprojekte',NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,
  NULL,NULL,NULL,NULL,NULL,0,NULL,NULL,NULL,NULL,0,0,0,0,0,0,NULL,'2022-12-31 12:00:00','Muster, Max'),
 ('105','B','Altprojekt',NULL,NULL,'beendet',NULL,NULL,NULL,NULL,NULL,NULL,'keine',NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,
  NULL,NULL,'200','4120','1002',0,'2020-01-01 00:00:00','2021-12-31 00:00:00',NULL,'2021-06-01 00:00:00',1,0,0,0,1,0,NULL,
  '2022-12-31 12:00:00','Muster, Max');

CREATE TABLE tblArtikelstamm (ArtikelNr nvarchar(20) COLLATE NOCASE PRIMARY KEY, KArtNr nvarchar(10) COLLATE NOCASE, KStNr nvarchar(10) COLLATE NOCASE,
  KTrNr nvarchar(10) COLLATE NOCASE, Steuerschlüssel int NOT NULL, ArtikelName nvarchar(100) COLLATE NOCASE, Artikelgruppe nvarchar(50) COLLATE NOCASE,
  Bemerkung ntext COLLATE NOCASE, Gebühr bit NOT NULL, Preis money NOT NULL, Aktuell bit, ÄnderungsDatum datetime, ÄnderungsUser nvarchar(50) COLLATE NOCASE);
INSERT INTO tblArtikelstamm VALUES
 ('A-100','62200','4210','110001',1,'Gründerbroschüre','Druck','Auflage 500',1,12.50,1,'2023-01-10 10:00:00','mmuster'),
 ('A-200','62200','4220','120001',2,'Seminarunterlage','Druck',NULL,0,4.99,1,'2023-01-10 10:00:00','ebeispiel'),
 ('A-300','62200','4210','110001',1,'Altbroschüre','Druck',NULL,1,9.00,0,'2023-12-31 12:00:00','Muster, Max');

CREATE TABLE tblKommentar (KArtNr nvarchar(10) COLLATE NOCASE, Belegnr nvarchar(20) COLLATE NOCASE, Beschreibung ntext COLLATE NOCASE,
  Bemerkung ntext COLLATE NOCASE, ÄnderungsDatum datetime, ÄnderungsUser nvarchar(50) COLLATE NOCASE);
INSERT INTO tblKommentar VALUES ('61100','Plan 2025','Tarifsteigerung 3 %',NULL,'2024-10-01 12:00:00','ebeispiel'),
 ('62100','MFPlan 2027','Umlagen steigen','grob geschätzt','2025-06-30 12:00:00','Muster, Max');

CREATE TABLE tblKommentarBilanzposition (Bilanzposition nvarchar(10) COLLATE NOCASE, Belegnr nvarchar(20) COLLATE NOCASE,
  Beschreibung ntext COLLATE NOCASE, Bemerkung ntext COLLATE NOCASE);
INSERT INTO tblKommentarBilanzposition VALUES ('41','Plan 2025','Personalaufwand steigt',NULL),('4','Ist 2024','Aufwand im Rahmen','geprüft');

CREATE TABLE tblKommentarKTr (KTrNr nvarchar(10) COLLATE NOCASE, KStNr nvarchar(10) COLLATE NOCASE, Belegnr nvarchar(20) COLLATE NOCASE,
  Beschreibung ntext COLLATE NOCASE, Bemerkung ntext COLLATE NOCASE);
INSERT INTO tblKommentarKTr VALUES ('110001','4210','Plan 2025','Mehr Gründungen erwartet',NULL),('120001','4220','FC 2025','Förderprogramm verlängert',NULL);

CREATE TABLE tblPlanstände (Planstandsdatum datetime NOT NULL PRIMARY KEY, Bezeichnung nvarchar(100) COLLATE NOCASE,
  ÄnderungsDatum datetime, ÄnderungsUser nvarchar(50) COLLATE NOCASE);
INSERT INTO tblPlanstände VALUES ('2024-10-01 00:00:00','Wirtschaftsplan 2025','2024-10-01 12:00:00','ebeispiel'),
 ('2025-03-31 00:00:00','Forecast I/2025','2025-03-31 12:00:00','ebeispiel'),
 ('2025-06-30 00:00:00','Mittelfristplanung 2027-2028','2025-06-30 12:00:00','Muster, Max');

CREATE TABLE tblPlanungsDaten (LfdNr int PRIMARY KEY, Belegnr nvarchar(20) COLLATE NOCASE, Belegdatum datetime, Text ntext COLLATE NOCASE,
  KArtNr nvarchar(10) COLLATE NOCASE NOT NULL, KStNr nvarchar(10) COLLATE NOCASE NOT NULL, KTrNr nvarchar(10) COLLATE NOCASE,
  ProjektNr nvarchar(10) COLLATE NOCASE, Betrag money NOT NULL, WJ int NOT NULL, Periode int NOT NULL, Quelle nvarchar(50) COLLATE NOCASE,
  NBFinanz int, Priorität int, StornoVon int, ÄnderungsDatum datetime, ÄnderungsUser nvarchar(50) COLLATE NOCASE);
INSERT INTO tblPlanungsDaten VALUES
 (1,'Plan 2025','2024-10-01 00:00:00','Gehälter Januar','61100','4110',NULL,NULL,5000.00,2025,1,'Planung',0,1,NULL,'2024-10-01 12:00:00','ebeispiel'),
 (2,'Plan 2025','2024-10-01 00:00:00','Honorar Gründertag' || char(13) || char(10) || 'Referent und Raum','62100','4210','110001',NULL,1200.00,
  2025,3,'Planung',1,2,NULL,'2024-10-01 12:00:00','DOM\jschmidt'),
 (3,'Plan 2025','2024-10-01 00:00:00','Storno Honorar','62100','4210','110001',NULL,-1200.00,2025,3,'Planung',1,2,2,'2024-10-02 08:00:00','DOM\jschmidt'),
 -- FAULT: more than two decimals (BuchungPrecision)
 (4,'Plan 2025','2024-10-01 00:00:00','Sozialabgaben','61200','4120',NULL,NULL,100.125,2025,2,'Planung',NULL,1,NULL,'2024-10-01 12:00:00','Beispiel, Erika'),
 -- FAULT: no text (EmptyBuchungstext)
 (5,'Plan 2025','2024-10-01 00:00:00',NULL,'61100','4120',NULL,NULL,300.00,2025,4,'Planung',NULL,NULL,NULL,'2024-10-01 12:00:00','ebeispiel'),
 -- FAULT: Belegdatum without a Planstand (CreatePlanstand); migrate throws until it is solved
 (6,'Plan 2025','2024-11-15 00:00:00','Nachtrag Gehälter','61100','4110',NULL,NULL,250.00,2025,5,'Planung',NULL,3,NULL,'2024-11-15 12:00:00','mmuster'),
 -- FAULT: empty project number (EmptyNumberToNull)
 (7,'Plan 2025',NULL,'Portalbetrieb','62100','4110',NULL,'',450.00,2025,6,'Planung',2,1,NULL,'2024-10-01 12:00:00','Muster, Max'),
 -- FAULT: empty cost object number (EmptyNumberToNull)
 (8,'FC 2025','2025-03-31 00:00:00','Honorar Innovationstag','62100','4220','',NULL,800.00,2025,6,'Forecast',NULL,1,NULL,'2025-03-31 12:00:00','Schmidt, Jonas'),
 (9,'FC 2025','2025-03-31 00:00:00','Gehälter Portal','61100','4110',NULL,'101',5200.00,2025,1,'Forecast',0,1,NULL,'2025-03-31 12:00:00','ebeispiel'),
 (10,'Plan 2025','2024-10-01 00:00:00','Portalwartung','62100','4110',NULL,'102',450.00,2025,7,'Planung',NULL,2,NULL,'2024-10-01 12:00:00','unbekannt'),
 (11,'FC 2025','2025-03-31 00:00:00','Storno Gehälter Portal','61100','4110',NULL,'101',-5200.00,2025,1,'Forecast',0,1,9,'2025-04-02 12:00:00','ebeispiel');

-- Medium-term plan bookings ('MF %', WJ >= sysJahr + 2); this table has no Priorität column.
CREATE TABLE tblFinanzplanung (LfdNr int PRIMARY KEY, Belegnr nvarchar(20) COLLATE NOCASE, Belegdatum datetime, Text ntext COLLATE NOCASE,
  KArtNr nvarchar(10) COLLATE NOCASE NOT NULL, KStNr nvarchar(10) COLLATE NOCASE NOT NULL, KTrNr nvarchar(10) COLLATE NOCASE,
  ProjektNr nvarchar(10) COLLATE NOCASE, Betrag money NOT NULL, WJ int NOT NULL, Periode int NOT NULL, Quelle nvarchar(50) COLLATE NOCASE,
  NBFinanz int, StornoVon int, ÄnderungsDatum datetime, ÄnderungsUser nvarchar(50) COLLATE NOCASE);
INSERT INTO tblFinanzplanung VALUES
 (1,'MF 2027','2025-06-30 00:00:00','Gehälter 2027','61100','4110',NULL,NULL,62000.00,2027,1,'MF-Planung',0,NULL,'2025-06-30 12:00:00','Muster, Max'),
 (2,'MF 2028','2025-06-30 00:00:00','Beratung 2028','62100','4210','110001',NULL,15000.00,2028,1,'MF-Planung',NULL,NULL,'2025-06-30 12:00:00','Muster, Max'),
 (3,'MF 2028','2025-06-30 00:00:00','Korrektur Beratung 2028','62100','4210','110001',NULL,-15000.00,2028,1,'MF-Planung',NULL,2,'2025-07-01 08:00:00','ebeispiel'),
 (4,'MF 2026','2025-06-30 00:00:00','vor dem Mittelfristzeitraum','61100','4110',NULL,NULL,61000.00,2026,1,'MF-Planung',NULL,NULL,'2025-06-30 12:00:00','Muster, Max');

CREATE TABLE tblKostenrechnungsDaten (Id int PRIMARY KEY, LfdNr int, Belegnr nvarchar(20) COLLATE NOCASE, Belegdatum datetime, Buchungsdatum datetime NOT NULL,
  Abrechnungsdatum datetime, Text ntext COLLATE NOCASE, KArtNr nvarchar(10) COLLATE NOCASE NOT NULL, KStNr nvarchar(10) COLLATE NOCASE NOT NULL,
  KTrNr nvarchar(10) COLLATE NOCASE, ProjektNr nvarchar(10) COLLATE NOCASE, Betrag money NOT NULL, WJ int NOT NULL, Periode int NOT NULL,
  Quelle nvarchar(50) COLLATE NOCASE, NBFinanz int, StornoVon int, ÄnderungsDatum datetime, ÄnderungsUser nvarchar(50) COLLATE NOCASE);
INSERT INTO tblKostenrechnungsDaten VALUES
 (1,5001,'RE-1001','2024-01-31 00:00:00','2024-02-02 00:00:00',NULL,'Gehälter Januar','61100','4110',NULL,NULL,4980.00,2024,1,'Fibu',0,NULL,'2024-02-02 10:00:00','ebeispiel'),
 (2,5002,'RE-1002','2024-05-10 00:00:00','2024-05-12 00:00:00','2024-05-20 00:00:00','Honorar Portalkonzept','62100','4210','110001','101',1200.00,
  2024,5,'Fibu',1,NULL,'2024-05-12 10:00:00','DOM\jschmidt'),
 -- FAULT: rows 3 and 4 both cancel booking 2 (RemoveStornoVon)
 (3,5003,'ST-1002','2024-05-15 00:00:00','2024-05-15 00:00:00',NULL,'Storno Honorar','62100','4210','110001','101',-1200.00,2024,5,'Fibu',1,2,'2024-05-15 10:00:00','ebeispiel'),
 (4,5004,'ST-1002b','2024-05-16 00:00:00','2024-05-16 00:00:00',NULL,'Storno Honorar doppelt','62100','4210','110001','101',-1200.00,2024,5,'Fibu',1,2,'2024-05-16 10:00:00','ebeispiel'),
 (5,5005,'AR-2001','2024-06-03 00:00:00','2024-06-04 00:00:00',NULL,'Gründungsgebühren','51100','4210','110001',NULL,-350.00,2024,6,'Fibu',2,NULL,'2024-06-04 10:00:00','Muster, Max'),
 (6,5006,'RE-1003',NULL,'2024-07-01 00:00:00',NULL,'Hosting','62100','4110',NULL,'102',99.90,2024,7,NULL,NULL,NULL,NULL,NULL),
 (7,5007,'ST-2001','2024-06-10 00:00:00','2024-06-10 00:00:00',NULL,'Storno Gründungsgebühren','51100','4210','110001',NULL,350.00,2024,6,'Fibu',2,5,'2024-06-10 10:00:00','ebeispiel'),
 (8,5008,'ST-2002','2024-06-11 00:00:00','2024-06-11 00:00:00',NULL,'Storno des Stornos','51100','4210','110001',NULL,-350.00,2024,6,'Fibu',2,7,'2024-06-11 10:00:00','ebeispiel');

CREATE TABLE tblArtikelplanung (lfdNr int PRIMARY KEY, Belegnr nvarchar(20) COLLATE NOCASE, Belegdatum datetime, ArtikelNr nvarchar(20) COLLATE NOCASE NOT NULL,
  KArtNr nvarchar(10) COLLATE NOCASE, KStNr nvarchar(10) COLLATE NOCASE, KTrNr nvarchar(10) COLLATE NOCASE, ProjektNr nvarchar(10) COLLATE NOCASE,
  WJ int NOT NULL, Periode int NOT NULL, Priorität int, Text ntext COLLATE NOCASE, Menge int NOT NULL, Preis money NOT NULL, StornoVon int,
  ÄnderungsDatum datetime, ÄnderungsUser nvarchar(50) COLLATE NOCASE);
INSERT INTO tblArtikelplanung VALUES
 (1,'Plan 2025','2024-10-01 00:00:00','A-100','62200','4210','110001',NULL,2025,4,1,'Broschüren Frühjahr',500,12.50,NULL,'2024-10-01 12:00:00','DOM\jschmidt'),
 (2,'Plan 2025','2024-10-01 00:00:00','A-200','62200','4220','120001',NULL,2025,5,2,'Seminarunterlagen',100,4.99,NULL,'2024-10-01 12:00:00','Schmidt, Jonas'),
 (3,'Plan 2025','2024-10-01 00:00:00','A-200','62200','4220','120001',NULL,2025,5,2,'Storno Seminarunterlagen',-100,4.99,2,'2024-10-03 08:00:00','Schmidt, Jonas'),
 (4,'FC 2025','2025-03-31 00:00:00','A-100','62200','4210','110001','101',2025,9,1,'Broschüren Portalstart',300,12.50,NULL,'2025-03-31 12:00:00','ebeispiel');

CREATE TABLE tblFinanzArtikelplanung (lfdNr int PRIMARY KEY, Belegnr nvarchar(20) COLLATE NOCASE, Belegdatum datetime, ArtikelNr nvarchar(20) COLLATE NOCASE NOT NULL,
  KArtNr nvarchar(10) COLLATE NOCASE, KStNr nvarchar(10) COLLATE NOCASE, KTrNr nvarchar(10) COLLATE NOCASE, ProjektNr nvarchar(10) COLLATE NOCASE,
  WJ int NOT NULL, Periode int NOT NULL, Priorität int, Text ntext COLLATE NOCASE, Menge int NOT NULL, Preis money NOT NULL,
  ÄnderungsDatum datetime, ÄnderungsUser nvarchar(50) COLLATE NOCASE);
INSERT INTO tblFinanzArtikelplanung VALUES
 (1,'MF 2027','2025-06-30 00:00:00','A-100','62200','4210','110001',NULL,2027,3,NULL,'Broschüren 2027',1000,13.00,'2025-06-30 12:00:00','Muster, Max');

-- With the quarter table present only it is read; the plain table serves the schema without quarters.
CREATE TABLE tblPersonalzuordnungSpeichern (LfdNr int PRIMARY KEY, PN nvarchar(10) COLLATE NOCASE, Basis nvarchar(20) COLLATE NOCASE,
  KStNr nvarchar(10) COLLATE NOCASE, KTrNr nvarchar(10) COLLATE NOCASE, ProjektNr nvarchar(10) COLLATE NOCASE, Aufteilung float,
  Aktuell bit, ÄnderungsDatum datetime, ÄnderungsUser nvarchar(50) COLLATE NOCASE);
INSERT INTO tblPersonalzuordnungSpeichern VALUES
 (1,'1001','Plan 2025','4110',NULL,NULL,0.5,1,'2024-10-01 12:00:00','ebeispiel'),
 (2,'1001','Plan 2025','4110',NULL,'101',0.3,1,'2024-10-01 12:00:00','ebeispiel'),
 (3,'1002','FC 2025','4210','110001',NULL,0.5,1,'2025-03-31 12:00:00','Muster, Max'),
 (4,'1003','Ist 2024','4220','120001',NULL,1.0,1,'2025-01-15 12:00:00','Muster, Max'),
 (5,'1003','MFPlan 2027','4220',NULL,NULL,1.0,1,'2025-06-30 12:00:00','Muster, Max');

CREATE TABLE IHKtblPersonalzuordnungSpeichern_Quartale (LfdNr int PRIMARY KEY, PN nvarchar(10) COLLATE NOCASE, Basis nvarchar(20) COLLATE NOCASE,
  Quartal nvarchar(2) COLLATE NOCASE, KStNr nvarchar(10) COLLATE NOCASE, KTrNr nvarchar(10) COLLATE NOCASE, ProjektNr nvarchar(10) COLLATE NOCASE,
  Aufteilung float, Notiz nvarchar(255) COLLATE NOCASE, Aktuell bit, ÄnderungsDatum datetime, ÄnderungsUser nvarchar(50) COLLATE NOCASE);
INSERT INTO IHKtblPersonalzuordnungSpeichern_Quartale VALUES
 (1,'1001','Plan 2025',NULL,'4110',NULL,NULL,0.5,NULL,1,'2024-10-01 12:00:00','ebeispiel'),
 (2,'1001','Plan 2025',NULL,'4110',NULL,'101',0.3,'Schwerpunkt Portal',1,'2024-10-01 12:00:00','ebeispiel'),
 (3,'1001','Ist 2024','Q1','4110',NULL,NULL,0.5,NULL,1,'2024-04-05 12:00:00','Muster, Max'),
 (4,'1001','Ist 2024','Q1','4110',NULL,'101',0.5,NULL,1,'2024-04-05 12:00:00','Muster, Max'),
 (5,'1002','Plan 2025',NULL,'4210',NULL,NULL,0.2,NULL,1,'2024-10-01 12:00:00','Muster, Max'),
 -- FAULT: rows 6 and 7 share person, basis, quarter and objects (GroupKapazitätsverteilungen)
 (6,'1002','Plan 2025',NULL,'4210','110001',NULL,0.2,NULL,1,'2024-10-01 12:00:00','Muster, Max'),
 (7,'1002','Plan 2025',NULL,'4210','110001',NULL,0.1,'Nachtrag',1,'2024-10-02 12:00:00','Muster, Max'),
 (8,'1002','FC 2025',NULL,'4210',NULL,NULL,0.5,NULL,1,'2025-03-31 12:00:00','Muster, Max'),
 (9,'1003','Ist 2024','2','4220','120001',NULL,1.0,NULL,1,'2024-07-05 12:00:00','DOM\jschmidt'),
 (10,'1003','MFPlan 2027',NULL,'4220',NULL,NULL,1.0,NULL,1,'2025-06-30 12:00:00','DOM\jschmidt'),
 (11,'1003','Plan 2025',NULL,'4210',NULL,NULL,0.7,NULL,0,'2024-09-01 12:00:00','DOM\jschmidt');

CREATE TABLE IHKtblPersonaldaten_QUARTALE (PN nvarchar(10) COLLATE NOCASE, Basis nvarchar(20) COLLATE NOCASE, Quartal nvarchar(2) COLLATE NOCASE, Teilzeit real);
INSERT INTO IHKtblPersonaldaten_QUARTALE VALUES
 ('1001','Plan 2025',NULL,1.0),('1001','Ist 2024','Q1',1.0),('1002','Plan 2025',NULL,0.5),('1002','FC 2025',NULL,0.5),
 ('1003','Ist 2024','2',1.0),('1003','Ist 2024',NULL,1.0),('1003','MFPlan 2027',NULL,1.0),('1003','Plan 2025',NULL,0.8);

CREATE TABLE tblAuftragsArten (LfdNr int PRIMARY KEY, Leistungskategorie nvarchar(50) COLLATE NOCASE, KArtNr nvarchar(10) COLLATE NOCASE,
  KStNr nvarchar(10) COLLATE NOCASE, Verrechnungssatz money NOT NULL, Aktuell bit, ÄnderungsDatum datetime, ÄnderungsUser nvarchar(50) COLLATE NOCASE);
INSERT INTO tblAuftragsArten VALUES
 (1,'Beratungsstunde','62100','4210',85.00,1,'2023-01-01 10:00:00','DOM\jschmidt'),
 (2,'Druckauftrag','62200','4220',0.50,0,'2023-12-31 12:00:00','Schmidt, Jonas'),
 (3,'Raumumlage','62100','4110',0,1,'2023-01-01 10:00:00','mmuster'),
 (4,'Fuhrparkumlage','62100','4120',0,0,'2023-12-31 12:00:00','ebeispiel');

CREATE TABLE tblLeistungsarten (Leistungskategorie nvarchar(50) COLLATE NOCASE, Text nvarchar(100) COLLATE NOCASE, Druckfolge int NOT NULL, Preis money NOT NULL);
INSERT INTO tblLeistungsarten VALUES ('Beratungsstunde','Erstberatung',1,0),('Beratungsstunde','Folgeberatung',2,85.00),('Druckauftrag','Farbdruck',1,0.50);

CREATE TABLE tblAnweisungsarten (Leistungskategorie nvarchar(50) COLLATE NOCASE, Text nvarchar(100) COLLATE NOCASE, Druckfolge int NOT NULL);
INSERT INTO tblAnweisungsarten VALUES ('Beratungsstunde','Telefonisch',1),('Beratungsstunde','Vor Ort',2),('Druckauftrag','Standard',1);

-- UmlagenArt 1 KSt->KSt, 2 KSt->KTr, 3 KTr->KTr. SchlüsselArt '%' is the source's tblVerteilungsschlüssel group, 'Kapazität' lists targets in An.
CREATE TABLE tblUmlagen (UmlagenNr int PRIMARY KEY, UmlagenArt int, Variabel bit, UmlagenName nvarchar(100) COLLATE NOCASE, Stufe int NOT NULL,
  Basistabelle nvarchar(50) COLLATE NOCASE, Quellkostenstelle nvarchar(10) COLLATE NOCASE, Quellkostenträger nvarchar(10) COLLATE NOCASE,
  Zielkostenart nvarchar(10) COLLATE NOCASE, Aktuell bit NOT NULL, ÄnderungsDatum datetime, ÄnderungsUser nvarchar(50) COLLATE NOCASE);
INSERT INTO tblUmlagen VALUES
 (1,1,0,'Raumkosten Personal',1,'tblVerteilungsschlüssel','4110',NULL,'62100',1,'2024-01-15 10:00:00','ebeispiel'),
 (2,1,0,'Finanzen prozentual',2,'tblVerteilungsschlüssel','4120',NULL,'62100',0,'2024-06-30 17:00:00','ebeispiel'),
 (3,1,1,'Variable Personalumlage',3,'tblPersonalzuordnung','4220',NULL,'62100',1,'2024-01-15 10:00:00','Muster, Max'),
 (4,2,0,'Beratung auf Produkte',4,'tblVerteilungsschlüssel','4210',NULL,'62100',1,'2024-01-15 10:00:00','Muster, Max'),
 (5,3,0,'Standortpolitik auf Beratung',5,'tblUmlagenSchlüssel',NULL,'100001',NULL,1,'2024-01-15 10:00:00','DOM\jschmidt'),
 (6,2,0,'Personal auf Produkte',6,'tblVerteilungsschlüssel','4110',NULL,'62100',1,'2024-01-15 10:00:00','mmuster');

CREATE TABLE tblUmlagenSchlüssel (UmlagenNr int NOT NULL, SchlüsselArt nvarchar(50) COLLATE NOCASE, Von nvarchar(10) COLLATE NOCASE, An nvarchar(10) COLLATE NOCASE);
INSERT INTO tblUmlagenSchlüssel VALUES (1,'Fläche','4110',NULL),(2,'%','4120',NULL),(4,'Köpfe','4210',NULL),(6,'%','4110',NULL),
 (5,'Kapazität','100001','110001'),(5,'Kapazität','100001','120001'),
 -- FAULT: the source cost object is among its own targets (RemoveTargetFromUmlage)
 (5,'Kapazität','100001','100001');

CREATE TABLE tblUmlagenKostenarten (UmlagenNr int NOT NULL, VonKArtNr nvarchar(10) COLLATE NOCASE, BisKArtNr nvarchar(10) COLLATE NOCASE);
INSERT INTO tblUmlagenKostenarten VALUES (3,'61000','61999'),(4,'61000','62199'),(6,'62100','62100');

CREATE TABLE tblSchlüssel (LfdNr int PRIMARY KEY, SchlüsselArt nvarchar(50) COLLATE NOCASE, An nvarchar(10) COLLATE NOCASE, Aufteilung float NOT NULL,
  Bemerkung nvarchar(255) COLLATE NOCASE, ÄnderungsDatum datetime, ÄnderungsUser nvarchar(50) COLLATE NOCASE);
INSERT INTO tblSchlüssel VALUES (1,'Fläche','4120',120.5,'m²','2024-01-10 10:00:00','ebeispiel'),(2,'Fläche','4210',80,'m²','2024-01-10 10:00:00','ebeispiel'),
 (3,'Köpfe','110001',3,NULL,'2024-01-10 10:00:00','Muster, Max'),(4,'Köpfe','120001',2,NULL,'2024-01-10 10:00:00','Muster, Max');

CREATE TABLE tblVerteilungsschlüssel (SchlüsselNr int PRIMARY KEY, SchlüsselArt nvarchar(50) COLLATE NOCASE, VonKSt nvarchar(10) COLLATE NOCASE,
  VonKTr nvarchar(10) COLLATE NOCASE, AnKSt nvarchar(10) COLLATE NOCASE, AnKTr nvarchar(10) COLLATE NOCASE, Aufteilung float NOT NULL,
  Bemerkung nvarchar(255) COLLATE NOCASE, ÄnderungsDatum datetime, ÄnderungsUser nvarchar(50) COLLATE NOCASE);
INSERT INTO tblVerteilungsschlüssel VALUES
 (1,'%','4120',NULL,'4110',NULL,0.6,NULL,'2024-01-10 10:00:00','ebeispiel'),(2,'%','4120',NULL,'4210',NULL,0.4,'Rest','2024-01-10 10:00:00','ebeispiel'),
 (3,'%','4110',NULL,NULL,'110001',0.5,NULL,'2024-01-10 10:00:00','mmuster'),(4,'%','4110',NULL,NULL,'120001',0.5,NULL,'2024-01-10 10:00:00','mmuster');

CREATE TABLE tblBerechtigungKSt (PN nvarchar(10) COLLATE NOCASE NOT NULL, KStNr nvarchar(10) COLLATE NOCASE NOT NULL);
INSERT INTO tblBerechtigungKSt VALUES ('1001','4110'),('1002','4120'),('1003','4210'),('1003','4220'),('1001','0000'),
 ('1001','4999'); -- FAULT: unknown cost centre (DeleteInvalidReference)

CREATE TABLE tblBerechtigungKTr (PN nvarchar(10) COLLATE NOCASE NOT NULL, KTrNr nvarchar(10) COLLATE NOCASE NOT NULL);
INSERT INTO tblBerechtigungKTr VALUES ('1003','000000'),('1003','110001'),('1002','120001'),('1001','100001');

CREATE TABLE tblUserKArt (PN nvarchar(10) COLLATE NOCASE NOT NULL, KArtNr nvarchar(10) COLLATE NOCASE NOT NULL);
INSERT INTO tblUserKArt VALUES ('1001','61100'),('1002','62100'),('1003','62200');
