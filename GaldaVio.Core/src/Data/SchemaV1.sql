-- Schema version 1 of the local source of truth. Every default of settings passes the check
-- that the code applies when the value is written.
CREATE TABLE settings (
    id INTEGER PRIMARY KEY CHECK (id = 1),
    theme TEXT NOT NULL DEFAULT 'system',
    accent TEXT NOT NULL DEFAULT 'green',
    language TEXT NOT NULL DEFAULT 'ru',
    date_format TEXT,
    child_name TEXT,
    delay_days INTEGER NOT NULL DEFAULT 7,
    parent_timeout_minutes INTEGER NOT NULL DEFAULT 5,
    pin_hash TEXT,
    importer_secret_salt BLOB
);

CREATE TABLE sources (
    id INTEGER PRIMARY KEY,
    kind TEXT NOT NULL CHECK (kind IN ('manual', 'external')),
    name TEXT NOT NULL,
    importer_key TEXT UNIQUE,
    importer_identity TEXT,
    importer_requires_authorization INTEGER NOT NULL DEFAULT 0,
    archived_utc INTEGER,
    last_import_utc INTEGER
);

CREATE TABLE subjects (
    id INTEGER PRIMARY KEY,
    name TEXT NOT NULL
);

CREATE TABLE subject_aliases (
    id INTEGER PRIMARY KEY,
    source_id INTEGER NOT NULL REFERENCES sources (id) ON DELETE CASCADE,
    name_key TEXT NOT NULL,
    subject_id INTEGER NOT NULL REFERENCES subjects (id),
    UNIQUE (source_id, name_key)
);

CREATE TABLE marks (
    id INTEGER PRIMARY KEY
);

CREATE TABLE source_records (
    id INTEGER PRIMARY KEY,
    mark_id INTEGER NOT NULL REFERENCES marks (id),
    source_id INTEGER NOT NULL REFERENCES sources (id),
    external_id TEXT,
    first_seen_utc INTEGER NOT NULL,
    UNIQUE (source_id, external_id)
);
CREATE INDEX source_records_mark ON source_records (mark_id);

CREATE TABLE observations (
    id INTEGER PRIMARY KEY,
    record_id INTEGER NOT NULL REFERENCES source_records (id),
    alias_id INTEGER NOT NULL REFERENCES subject_aliases (id),
    seen_utc INTEGER NOT NULL,
    grade_date TEXT NOT NULL,
    original_subject TEXT NOT NULL,
    grade INTEGER NOT NULL CHECK (grade BETWEEN 1 AND 5),
    comment TEXT,
    is_deleted INTEGER NOT NULL DEFAULT 0 CHECK (is_deleted IN (0, 1))
);
CREATE INDEX observations_record ON observations (record_id, id);

CREATE TABLE mark_revisions (
    id INTEGER PRIMARY KEY,
    mark_id INTEGER NOT NULL REFERENCES marks (id),
    main_observation_id INTEGER NOT NULL REFERENCES observations (id),
    changed_utc INTEGER NOT NULL,
    local_basis_date TEXT NOT NULL,
    eligible_date TEXT,
    state TEXT NOT NULL CHECK (state IN ('pending', 'accrued', 'deleted'))
);
CREATE INDEX mark_revisions_mark ON mark_revisions (mark_id, id);

CREATE TABLE operations (
    id INTEGER PRIMARY KEY,
    kind TEXT NOT NULL CHECK (kind IN ('accrual', 'adjustment', 'spend', 'spend_reversal')),
    amount INTEGER NOT NULL,
    posted_utc INTEGER NOT NULL,
    mark_id INTEGER REFERENCES marks (id),
    mark_revision_id INTEGER REFERENCES mark_revisions (id),
    reverses_id INTEGER REFERENCES operations (id),
    comment TEXT,
    reason TEXT
);
CREATE INDEX operations_mark ON operations (mark_id);

-- A merge row is written before its result revision and compensation, so both keys are checked
-- at commit.
CREATE TABLE mark_merges (
    id INTEGER PRIMARY KEY,
    kept_mark_id INTEGER NOT NULL REFERENCES marks (id),
    merged_utc INTEGER NOT NULL,
    result_revision_id INTEGER NOT NULL REFERENCES mark_revisions (id) DEFERRABLE INITIALLY DEFERRED,
    compensation_id INTEGER REFERENCES operations (id) DEFERRABLE INITIALLY DEFERRED,
    comment TEXT
);

CREATE TABLE mark_merge_members (
    id INTEGER PRIMARY KEY,
    absorbed_mark_id INTEGER NOT NULL UNIQUE REFERENCES marks (id),
    merge_id INTEGER NOT NULL REFERENCES mark_merges (id)
);

CREATE TABLE mark_matches (
    id INTEGER PRIMARY KEY,
    mark_id INTEGER NOT NULL REFERENCES marks (id),
    candidate_mark_id INTEGER NOT NULL REFERENCES marks (id),
    outcome TEXT CHECK (outcome IN ('distinct', 'merged')),
    resolved_utc INTEGER,
    merge_id INTEGER REFERENCES mark_merges (id)
);
CREATE UNIQUE INDEX mark_matches_open ON mark_matches (mark_id, candidate_mark_id) WHERE outcome IS NULL;

CREATE TABLE importer_settings (
    id INTEGER PRIMARY KEY,
    source_id INTEGER NOT NULL REFERENCES sources (id) ON DELETE CASCADE,
    importer_key TEXT NOT NULL,
    name TEXT NOT NULL,
    type TEXT NOT NULL,
    value,
    UNIQUE (source_id, importer_key, name)
);

CREATE TABLE importer_secrets (
    id INTEGER PRIMARY KEY,
    source_id INTEGER NOT NULL REFERENCES sources (id) ON DELETE CASCADE,
    importer_key TEXT NOT NULL,
    name TEXT NOT NULL,
    payload BLOB NOT NULL,
    managed INTEGER NOT NULL DEFAULT 0 CHECK (managed IN (0, 1)),
    UNIQUE (source_id, importer_key, name)
);

-- Each mark that was not absorbed by a merge is a root; its family is itself and every mark
-- merged into it, through nested merges.
CREATE VIEW mark_family (root_id, member_id) AS
WITH RECURSIVE family (root_id, member_id) AS (
    SELECT id, id FROM marks
    WHERE id NOT IN (SELECT absorbed_mark_id FROM mark_merge_members)
    UNION ALL
    SELECT f.root_id, m.absorbed_mark_id FROM family f
    JOIN mark_merges e ON e.kept_mark_id = f.member_id
    JOIN mark_merge_members m ON m.merge_id = e.id
)
SELECT root_id, member_id FROM family;

-- The newest revision of every root mark.
CREATE VIEW current_marks AS
SELECT r.id, r.mark_id, r.main_observation_id, r.changed_utc, r.local_basis_date, r.eligible_date, r.state
FROM mark_revisions r
WHERE r.id = (SELECT max(v.id) FROM mark_revisions v WHERE v.mark_id = r.mark_id)
  AND NOT EXISTS (SELECT 1 FROM mark_merge_members m WHERE m.absorbed_mark_id = r.mark_id);

-- What the operations of a whole family have credited, and how many of them were accruals.
CREATE VIEW family_contributions AS
SELECT f.root_id, coalesce(sum(o.amount), 0) AS actual,
       count(CASE WHEN o.kind = 'accrual' THEN 1 END) AS accrual_count
FROM mark_family f LEFT JOIN operations o ON o.mark_id = f.member_id
GROUP BY f.root_id;

-- A grade's target is its contribution (grade - 3), or 0 once deleted.
CREATE VIEW current_mark_finances AS
SELECT r.mark_id, r.id AS revision_id, r.state,
       CASE WHEN o.is_deleted = 1 THEN 0 ELSE o.grade - 3 END AS target,
       c.actual, c.accrual_count
FROM current_marks r
JOIN observations o ON o.id = r.main_observation_id
JOIN family_contributions c ON c.root_id = r.mark_id;

-- Spends are stored negative and their reversals positive, so spent is the negated sum of both.
CREATE VIEW totals AS
SELECT coalesce(sum(amount), 0) AS balance,
       coalesce(sum(CASE WHEN kind IN ('accrual', 'adjustment') THEN amount END), 0) AS earned,
       coalesce(-sum(CASE WHEN kind IN ('spend', 'spend_reversal') THEN amount END), 0) AS spent
FROM operations;

-- Every match with both sides resolved to their current roots.
CREATE VIEW match_groups AS
SELECT m.id, fm.root_id AS mark_root, fc.root_id AS candidate_root, m.outcome
FROM mark_matches m
JOIN mark_family fm ON fm.member_id = m.mark_id
JOIN mark_family fc ON fc.member_id = m.candidate_mark_id;

-- A merge settles the open matches that it brings inside one family.
CREATE TRIGGER mark_merge_members_settle AFTER INSERT ON mark_merge_members
BEGIN
    UPDATE mark_matches
    SET outcome = 'merged', merge_id = NEW.merge_id,
        resolved_utc = (SELECT merged_utc FROM mark_merges WHERE id = NEW.merge_id)
    WHERE outcome IS NULL
      AND id IN (SELECT id FROM match_groups WHERE mark_root = candidate_root);
END;
