-- Sustituto de las bases de CONTPAQi (Contabilidad, Comercial, Nóminas y su ADD) en el PostgreSQL que
-- hace de SQL Server: solo las tablas y columnas que el programa lee (Core.Contpaqi, la columna de
-- pólizas de Documentos.CatalogoColumnas) y las que Core.Contpaqi.CargadorAdd escribe, con el nombre
-- exacto con que el programa las escribe (el sustituto de SQL Server las encuentra sin ver mayúsculas).
-- Las filas las ponen las pruebas.
--
-- Cada sección «-- base: <clase>» va en su propia base de PostgreSQL: las cuatro de catálogo se llaman
-- como su clase; las de una empresa llevan el nombre que les dé quien las crea (Contabilidad: «ct...»;
-- Comercial: la última carpeta de su ruta de datos; Nóminas: su RutaEmpresa; el ADD: las dos bases que
-- DB_Directory.dbo.DatabaseDirectory nombra, «document_<guid>_metadata» y «document_<guid>_content»).
-- tests/ContpaqiSustituto.cs crea las bases y corre aquí la sección de cada una.

-- base: DB_Directory
CREATE SCHEMA IF NOT EXISTS dbo;
CREATE TABLE IF NOT EXISTS dbo."DatabaseDirectory" (
    "GuidCompany" uuid NOT NULL,
    "Alias" varchar(150),
    "NombreEmpresa" varchar(150),
    "RFC" varchar(20),
    "DB_DocumentsMetadata" varchar(128),
    "DB_DocumentsContent" varchar(128),
    "DB_OthersMetadata" varchar(128),
    "DB_OthersContent" varchar(128)
);
CREATE TABLE IF NOT EXISTS dbo."Owners" (
    "GuidOwner" uuid NOT NULL,
    "GuidCompany" uuid NOT NULL,
    "ApplicationType" varchar(50)
);

-- base: GeneralesSQL
CREATE SCHEMA IF NOT EXISTS dbo;
CREATE TABLE IF NOT EXISTS dbo."ListaEmpresas" (
    "Nombre" varchar(150),
    "AliasBDD" varchar(128)
);

-- base: CompacWAdmin
CREATE SCHEMA IF NOT EXISTS dbo;
CREATE TABLE IF NOT EXISTS dbo."Empresas" (
    "CIDEMPRESA" integer NOT NULL,
    "CNOMBREEMPRESA" varchar(150),
    "CRUTADATOS" varchar(253)
);

-- base: nomGenerales
CREATE SCHEMA IF NOT EXISTS dbo;
CREATE TABLE IF NOT EXISTS dbo."NOM10000" (
    "IDEmpresa" integer NOT NULL,
    "NombreEmpresa" varchar(150),
    "RutaEmpresa" varchar(253),
    "GUIDDSL" varchar(40),
    "RFC" varchar(4),
    "FechaConstitucion" timestamp,
    "Homoclave" varchar(3),
    "GUIDEmpresa" varchar(40)
);

-- base: Contabilidad
CREATE SCHEMA IF NOT EXISTS dbo;
CREATE TABLE IF NOT EXISTS dbo."Parametros" (
    "RFC" varchar(20),
    "GuidDSL" uuid,
    "GuidEmpresa" uuid
);
CREATE TABLE IF NOT EXISTS dbo."TiposPolizas" (
    "Id" integer NOT NULL,
    "Nombre" varchar(50)
);
CREATE TABLE IF NOT EXISTS dbo."Polizas" (
    "Id" integer NOT NULL,
    "Guid" uuid,
    "Ejercicio" integer,
    "Periodo" integer,
    "TipoPol" integer,
    "Folio" integer
);
CREATE TABLE IF NOT EXISTS dbo."MovimientosPoliza" (
    "IdPoliza" integer NOT NULL,
    "Guid" uuid
);
CREATE TABLE IF NOT EXISTS dbo."AsocCFDIs" (
    "GuidRef" uuid,
    "UUID" varchar(36)
);

-- base: Comercial
CREATE SCHEMA IF NOT EXISTS dbo;
CREATE TABLE IF NOT EXISTS dbo."admParametros" (
    "CRFCEMPRESA" varchar(20),
    "CGUIDDSL" varchar(40),
    "CGUIDEMPRESA" varchar(40)
);
CREATE TABLE IF NOT EXISTS dbo."admDocumentosModelo" (
    "CIDDOCUMENTODE" integer NOT NULL,
    "CDESCRIPCION" varchar(60)
);
CREATE TABLE IF NOT EXISTS dbo."admDocumentos" (
    "CIDDOCUMENTO" integer NOT NULL,
    "CSERIEDOCUMENTO" varchar(12),
    "CFOLIO" double precision,
    "CFECHA" timestamp,
    "CCANCELADO" integer
);
CREATE TABLE IF NOT EXISTS dbo."admFoliosDigitales" (
    "CIDDOCTODE" integer,
    "CIDDOCTO" integer,
    "CUUID" varchar(40)
);

-- base: Nominas
CREATE SCHEMA IF NOT EXISTS dbo;
CREATE TABLE IF NOT EXISTS dbo."nom10043" (
    "IdDocumento" integer NOT NULL,
    "UUID" varchar(40),
    "Estado" integer,
    "FechaPago" timestamp
);

-- base: DocumentosMetadata
CREATE SCHEMA IF NOT EXISTS dbo;
CREATE TABLE IF NOT EXISTS dbo."Documento" (
    "GuidDocument" uuid NOT NULL,
    "Type" varchar(50),
    "MetadataEstatusApp" varchar(50)
);
CREATE TABLE IF NOT EXISTS dbo."Comprobante" (
    "GuidDocument" uuid NOT NULL,
    "UUID" uuid,
    "Fecha" timestamp,
    "FechaCancelacion" timestamp,
    "EsCancelable" varchar(100),
    "EstatusCancelacion" varchar(100)
);

-- base: DocumentosContenido
CREATE SCHEMA IF NOT EXISTS dbo;
CREATE TABLE IF NOT EXISTS dbo."DocumentContent" (
    "GuidDocument" uuid NOT NULL,
    "Content" text
);
