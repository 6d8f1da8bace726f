-- ValviVia's tables and stored procedures for the Oracle stand-in (stubs/OracleClient), which
-- keeps procedures in the table procedures(name, body).
-- Make a database:  sqlite3 valvivia.db < ValviVia/ValviViaSchema.sql
CREATE TABLE asynch_processes (
    asynch_id          INTEGER PRIMARY KEY,
    asynch_type        INTEGER NOT NULL,
    username           TEXT NOT NULL,
    initiated          TEXT,
    acknowledged       TEXT,
    cancel             TEXT,
    completed          TEXT,
    cleared            TEXT,
    desktop_process_id INTEGER
);
CREATE TABLE asynch_messages (
    asynch_id INTEGER NOT NULL,
    message   TEXT
);
CREATE TABLE system_profile (
    profile_id    TEXT PRIMARY KEY,
    profile_value TEXT
);
CREATE TABLE procedures (
    name TEXT PRIMARY KEY,
    body TEXT NOT NULL
);
INSERT INTO system_profile VALUES ('ASYNCH_SESSIONS_MAX', '3');
INSERT INTO procedures VALUES ('GLOBAL_SETTINGS.Set_Username', 'SELECT 0');
INSERT INTO procedures VALUES ('SynchronousLoad', 'UPDATE asynch_processes SET completed = ''y'' WHERE asynch_id = :load_id; SELECT 0');
INSERT INTO procedures VALUES ('SynchronousClone', 'UPDATE asynch_processes SET completed = ''y'' WHERE asynch_id = :clone_id; SELECT 0');
INSERT INTO procedures VALUES ('SynchronousDelete', 'UPDATE asynch_processes SET completed = ''y'' WHERE asynch_id = :delete_id; SELECT 0');
INSERT INTO procedures VALUES ('SynchronousApproveDescendants', 'UPDATE asynch_processes SET completed = ''y'' WHERE asynch_id = :approve_id; SELECT 0');
