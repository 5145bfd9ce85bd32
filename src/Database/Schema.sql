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

CREATE TABLE IF NOT EXISTS AccessControl (
	PersonUid uuid NOT NULL,
	ObjectName varchar(128) NOT NULL,
	Permission int4 NOT NULL,         -- a SecurityMaskValues value
	PRIMARY KEY (PersonUid, ObjectName)
);

-- Two result sets of one row each: PersonUid and UserPRMCount, then PersonUid, Name, UserPRMCount
-- and DralanoMobileLicense. PersonUid is the person whose SID or LocalSID is in_sid, NULL when
-- nobody matches, and KnownUser.FirstUser while UserPRM is empty.
CREATE OR REPLACE FUNCTION ValidateUser(in_sid varchar) RETURNS SETOF refcursor AS $$
DECLARE
	person refcursor;
	account refcursor;
BEGIN
	OPEN person FOR
		SELECT COALESCE(u.PersonUid, CASE WHEN c.UserPRMCount = 0 THEN '00000000-0000-0000-0000-000000000003'::uuid END) AS PersonUid,
			c.UserPRMCount
		FROM (SELECT count(*)::int4 AS UserPRMCount FROM UserPRM) c
		LEFT JOIN LATERAL (SELECT PersonUid FROM UserPRM WHERE SID = in_sid OR LocalSID = in_sid LIMIT 1) u ON true;
	RETURN NEXT person;
	OPEN account FOR
		SELECT COALESCE(u.PersonUid, CASE WHEN c.UserPRMCount = 0 THEN '00000000-0000-0000-0000-000000000003'::uuid END) AS PersonUid,
			u.Name, c.UserPRMCount, u.DralanoMobileLicense
		FROM (SELECT count(*)::int4 AS UserPRMCount FROM UserPRM) c
		LEFT JOIN LATERAL (SELECT PersonUid, Name, DralanoMobileLicense FROM UserPRM WHERE SID = in_sid OR LocalSID = in_sid LIMIT 1) u ON true;
	RETURN NEXT account;
END;
$$ LANGUAGE plpgsql;

-- One result set: the person's access control list (ObjectName, permission).
CREATE OR REPLACE FUNCTION LoadAccessControl(in_person_uid uuid) RETURNS SETOF refcursor AS $$
DECLARE
	acl refcursor;
BEGIN
	OPEN acl FOR SELECT ObjectName, Permission FROM AccessControl WHERE PersonUid = in_person_uid;
	RETURN NEXT acl;
END;
$$ LANGUAGE plpgsql;
