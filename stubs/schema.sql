-- Stand-ins: SQL Server's catalog views sys.tables and sys.columns over information_schema for
-- schema vas, and the storage servers' tables of the storage module.
CREATE SCHEMA sys;

CREATE VIEW sys.tables AS
SELECT ('vas.' || quote_ident(table_name))::regclass::oid::int AS object_id, table_name::varchar AS name
FROM information_schema.tables
WHERE table_schema = 'vas' AND table_type = 'BASE TABLE';

CREATE VIEW sys.columns AS
SELECT ('vas.' || quote_ident(table_name))::regclass::oid::int AS object_id, column_name::varchar AS name,
       character_maximum_length::smallint AS max_length
FROM information_schema.columns
WHERE table_schema = 'vas';

CREATE TABLE vas.wflsser (
    server_name varchar(50) PRIMARY KEY,
    aktivita smallint
);

CREATE TABLE vas.wflsdis (
    server_name varchar(50),
    disk_name varchar(50)
);

CREATE TABLE vas.wflspth (
    server_name varchar(50),
    disk_name varchar(50),
    path_name varchar(260)
);
