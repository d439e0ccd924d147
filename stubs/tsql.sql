-- Part of the SQL Server stand-in: the T-SQL functions, operators and implicit conversions that
-- the product's SQL relies on, in PostgreSQL's own terms. Loaded (as a superuser, for the casts)
-- before db/schema.sql.

-- ISNULL(a, b): the first argument unless it is NULL; mixed types meet in their common type, or
-- as text where one side is character data.
CREATE OR REPLACE FUNCTION isnull(anycompatible, anycompatible) RETURNS anycompatible
    LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE($1, $2)';
CREATE OR REPLACE FUNCTION isnull(text, text) RETURNS text
    LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE($1, $2)';
CREATE OR REPLACE FUNCTION isnull(text, integer) RETURNS text
    LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE($1, $2::text)';

CREATE OR REPLACE FUNCTION getdate() RETURNS timestamp
    LANGUAGE sql STABLE AS 'SELECT LOCALTIMESTAMP';

-- LEN leaves trailing blanks out.
CREATE OR REPLACE FUNCTION len(text) RETURNS int
    LANGUAGE sql IMMUTABLE AS 'SELECT length(rtrim($1))';

CREATE OR REPLACE FUNCTION stuff(text, int, int, text) RETURNS text
    LANGUAGE sql IMMUTABLE AS 'SELECT overlay($1 placing $4 from $2 for $3)';

-- String concatenation with +.
CREATE OR REPLACE FUNCTION tsql_concat(text, text) RETURNS text
    LANGUAGE sql IMMUTABLE AS 'SELECT $1 || $2';
DROP OPERATOR IF EXISTS + (text, text);
CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = tsql_concat);

-- Character data compared with numbers is converted to the number, as T-SQL does.
DO $$
DECLARE
    op text;
    name text;
BEGIN
    FOREACH op IN ARRAY ARRAY['=', '<>', '<', '<=', '>', '>='] LOOP
        name := 'tsql_cmp_' || md5(op);
        EXECUTE format('CREATE OR REPLACE FUNCTION %I(text, numeric) RETURNS boolean LANGUAGE sql IMMUTABLE AS %L', name, 'SELECT $1::numeric ' || op || ' $2');
        EXECUTE format('CREATE OR REPLACE FUNCTION %I(numeric, text) RETURNS boolean LANGUAGE sql IMMUTABLE AS %L', name, 'SELECT $1 ' || op || ' $2::numeric');
        EXECUTE format('DROP OPERATOR IF EXISTS %s (text, numeric)', op);
        EXECUTE format('DROP OPERATOR IF EXISTS %s (numeric, text)', op);
        EXECUTE format('CREATE OPERATOR %s (LEFTARG = text, RIGHTARG = numeric, FUNCTION = %I)', op, name);
        EXECUTE format('CREATE OPERATOR %s (LEFTARG = numeric, RIGHTARG = text, FUNCTION = %I)', op, name);
    END LOOP;
END $$;

-- Character data assigned to number and time columns (INSERT ... SELECT, UPDATE ... SET).
DO $$
DECLARE
    source text;
    target text;
BEGIN
    FOREACH source IN ARRAY ARRAY['text', 'character varying'] LOOP
        FOREACH target IN ARRAY ARRAY['integer', 'numeric', 'timestamp without time zone'] LOOP
            EXECUTE format('DROP CAST IF EXISTS (%s AS %s)', source, target);
            EXECUTE format('CREATE CAST (%s AS %s) WITH INOUT AS ASSIGNMENT', source, target);
        END LOOP;
    END LOOP;
END $$;

-- SQL Server keeps each column's name as its CREATE TABLE spells it; PostgreSQL folds it. A new
-- table's columns keep that spelling as their comment, from which the stand-in names the columns
-- of SELECT *.
CREATE OR REPLACE FUNCTION tsql_keep_spelling() RETURNS event_trigger LANGUAGE plpgsql AS $$
DECLARE
    a record;
BEGIN
    FOR a IN SELECT c.objid, t.attname FROM pg_event_trigger_ddl_commands() c
             JOIN pg_class r ON r.oid = c.objid AND r.relkind = 'r' AND r.relpersistence <> 't'
             JOIN pg_attribute t ON t.attrelid = c.objid AND t.attnum > 0
             WHERE c.classid = 'pg_class'::regclass LOOP
        EXECUTE format('COMMENT ON COLUMN %s.%I IS %L', a.objid::regclass, a.attname,
            (regexp_match(current_query(), '[(,]\s*"?(' || a.attname || ')\M', 'i'))[1]);
    END LOOP;
END $$;
DROP EVENT TRIGGER IF EXISTS tsql_keep_spelling;
CREATE EVENT TRIGGER tsql_keep_spelling ON ddl_command_end WHEN TAG IN ('CREATE TABLE')
    EXECUTE FUNCTION tsql_keep_spelling();
