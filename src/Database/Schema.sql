-- The practice database's tables and procedures that the server reads and writes, for PostgreSQL.
-- A stored procedure is a function returning SETOF refcursor, one cursor per result set.
-- Names are unquoted. It ships no user and sets no licence.

CREATE TABLE IF NOT EXISTS UserPRM (
	PersonUid uuid PRIMARY KEY,
	Name varchar(256) NOT NULL,
	SID varchar(256),
	LocalSID varchar(256),
	LocalLogin varchar(256),
	PasswordHash char(64),            -- SHA-256 of the password, lowercase hex, for database sign-in
	DralanoMobileLicense boolean
);

CREATE TABLE IF NOT EXISTS ListProductParameter (
	ParameterName varchar(128) PRIMARY KEY,
	StringValue text
);

CREATE TABLE IF NOT EXISTS ListCacheMachine (
	URL varchar(512) PRIMARY KEY,
	Status varchar(256)
);

CREATE TABLE IF NOT EXISTS SecurityAudit (
	AuditId bigserial PRIMARY KEY,
	AuditDate timestamp NOT NULL DEFAULT now(),
	UserUid uuid NOT NULL,
	Message text NOT NULL,
	Workstation varchar(256)
);
