-- The tables SyneTor's SQL reads, for the Oracle stand-in (stubs/OracleClient).
-- Make a database:  sqlite3 synetor.db < SyneTor/SyneTorSchema.sql
CREATE TABLE global (
    param_id    TEXT PRIMARY KEY,
    param_value TEXT
);
CREATE TABLE project (
    project_id   INTEGER PRIMARY KEY,
    proj_picture BLOB
);
CREATE TABLE task (
    task_id   INTEGER PRIMARY KEY,
    task_name TEXT NOT NULL
);
CREATE TABLE task_instance (
    task_id       INTEGER NOT NULL,
    workflow_id   INTEGER NOT NULL,
    status        TEXT,
    username      TEXT,
    assigned_by   TEXT,
    start_date    TEXT,
    due_date      TEXT,
    complete_date TEXT
);
CREATE TABLE workflow_task (
    workflow_id   INTEGER NOT NULL,
    task_id       INTEGER NOT NULL,
    duration      REAL,
    duration_flag TEXT
);
CREATE TABLE work_group (
    work_group_id   INTEGER PRIMARY KEY,
    work_group_name TEXT NOT NULL
);
CREATE TABLE task_work_group (
    task_id       INTEGER NOT NULL,
    work_group_id INTEGER NOT NULL
);
