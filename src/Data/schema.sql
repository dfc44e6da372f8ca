-- Tables of Solvodex (SQL Server): the gateway address in _Params, the request log and the
-- imported notifications.
CREATE TABLE [_Params] (
    [paramCode] int NOT NULL PRIMARY KEY,
    [paramValText] nvarchar(max) NULL
);

CREATE TABLE [sszSOLVODEXLog] (
    [solvodexId] int IDENTITY(1,1) PRIMARY KEY,
    [solvodexDatum] datetime NOT NULL,
    [solvodexDatHotovo] datetime NULL,
    [solvodexVS] nvarchar(50) NULL,
    [solvodexCert1] nvarchar(255) NULL,
    [solvodexCert2] nvarchar(255) NULL,
    [solvodexCert3] nvarchar(255) NULL,
    [solvodexPozDatumOd] datetime NULL,
    [solvodexPozDatumDo] datetime NULL,
    [solvodexPozXML] nvarchar(max) NULL,
    [solvodexPozXML0] nvarchar(max) NULL,
    [solvodexVrepID] nvarchar(100) NULL,
    [solvodexCsszID] nvarchar(100) NULL,
    [solvodexOdpXML] nvarchar(max) NULL,
    [solvodexOdpXML0] nvarchar(max) NULL,
    [solvodexOdpXML1] nvarchar(max) NULL,
    [solvodexZrusDatum] datetime NULL,
    [solvodexZrusXML] nvarchar(max) NULL,
    [solvodexZrusXML0] nvarchar(max) NULL,
    [solvodexJeChyba] bit NOT NULL,
    [solvodexChybaPopis] nvarchar(max) NULL,
    [solvodexStav] smallint NULL,
    [solvodexTyp] int NULL
);

CREATE TABLE [sszSOLVODEXTmp] (
    [solvodexId] int IDENTITY(1,1) PRIMARY KEY,
    [solvodexTyp] nchar(1) NOT NULL,
    [solvodexIdNotifikace] nvarchar(50) NULL,
    [solvodexCisloRozhodnuti] nvarchar(50) NULL,
    [solvodexDatumVznikuNotifikace] datetime NOT NULL,
    [solvodexIdPripadu] nvarchar(50) NULL,
    [solvodexNeschopenOd] datetime NULL,
    [solvodexNeschopenDo] datetime NULL,
    [solvodexVystaveno] datetime NULL,
    [solvodexZamJmeno] nvarchar(100) NULL,
    [solvodexZamPrijmeni] nvarchar(100) NULL,
    [solvodexZamRC] nvarchar(20) NULL,
    [solvodexZamNarozeni] datetime NOT NULL,
    [solvodexPracUraz] bit NOT NULL,
    [solvodexPracUrazOsobou] bit NOT NULL,
    [solvodexDrogy] bit NOT NULL,
    [solvodexLekarNazev] nvarchar(255) NULL,
    [solvodexLekarJmeno] nvarchar(255) NULL,
    [solvodexLekarAdresa] nvarchar(max) NULL,
    [solvodexZamAdresa] nvarchar(max) NULL,
    [solvodexVychazky] nvarchar(max) NULL,
    [solvodexZmena] nvarchar(max) NULL,
    [solvodexPoznamka] nvarchar(max) NULL,
    [solvodexDruhCinn] nvarchar(1) NULL
);
