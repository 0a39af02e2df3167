-- master.sql: the system schema (schema 0) of every SQL2DB catalog, in the SQL2DB dialect.
-- SYSTEM_TABLES and SYSTEM_PROCEDURES list the tables and stored procedures of the catalog's
-- schemas; the shell (.tables, .procs), VdbSchemaHost and the procedure proxy VmProcedure read them.
CREATE SCHEMA SYSTEM

CREATE TABLE SYSTEM.SYSTEM_TABLES
(
	SchemaID INT NOT NULL,
	TableID INT NOT NULL,
	TableName VARCHAR(128) NOT NULL,
	CONSTRAINT SYSTEM_TABLES_PK PRIMARY KEY (SchemaID, TableID)
)

CREATE TABLE SYSTEM.SYSTEM_PROCEDURES
(
	SchemaID INT NOT NULL,
	ProcedureID INT NOT NULL,
	ProcedureName VARCHAR(128) NOT NULL,
	SQLText VARCHAR(8000) NULL,
	CONSTRAINT SYSTEM_PROCEDURES_PK PRIMARY KEY (SchemaID, ProcedureID)
)
