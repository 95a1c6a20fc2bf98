-- Main schema of the storage back end (PostgreSQL standing in for the original SQL Server).
CREATE SCHEMA vas;

CREATE TABLE vas.wflsulo (
    ixs_ulo char(12) PRIMARY KEY,
    aktivita smallint,
    dat_zmena timestamp,
    dat_del timestamp,
    typ_duv_del smallint
);

CREATE TABLE vas.spitdel (
    ixs_ulo char(12),
    priz_del_ulo smallint
);

CREATE TABLE vas.wflsixb (
    ixb char(12) PRIMARY KEY,
    ser_cislo int,
    stav_ltv smallint,
    dat_max_crl timestamp
);

-- One row a stored version of a document's file.
CREATE TABLE vas.wflhixb (
    ixb char(12),
    ixp char(12),
    verze int,
    ixs_ulo char(12),
    aktivita smallint,
    typ_soub varchar(10),
    dat_zmena timestamp,
    s_overeno_zud smallint DEFAULT 0
);

CREATE TABLE vas.wflsepx (
    ixb char(12),
    ixp char(12),
    aktivita smallint,
    typ_elp smallint,
    dat_zmena timestamp,
    zmenu_prov varchar(30)
);

CREATE TABLE vas.wflspri (
    ixb char(12),
    ixp char(12),
    aktivita smallint,
    s_ele smallint,
    dat_zmena timestamp,
    zmenu_prov varchar(30)
);

CREATE TABLE vas.wflvixb (
    ixb char(12),
    ixb_elp char(12)
);

CREATE TABLE vas.gincakt (
    aktivita smallint PRIMARY KEY,
    aktivita_txt varchar(50)
);

-- Known file formats: the hex of their leading bytes.
CREATE TABLE vas.parcfmt (
    typ_formatu smallint PRIMARY KEY,
    signatura varchar(64)
);
