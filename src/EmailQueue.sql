-- The e-mail queue in schema SYSTEM and the two procedures that EmailSenderService calls.
-- Loaded by scripts/database.sh; every statement may run again.
CREATE SCHEMA IF NOT EXISTS SYSTEM;

CREATE TABLE IF NOT EXISTS SYSTEM.EmailQueue (
    EmailId       serial PRIMARY KEY,
    SenderName    text NOT NULL DEFAULT '',
    RecipientsTO  text NOT NULL,
    RecipientsCC  text,
    RecipientsBCC text,
    Subject       text NOT NULL DEFAULT '',
    Body          text NOT NULL DEFAULT '',
    SendTime      timestamp,
    CreatedAt     timestamp NOT NULL DEFAULT LOCALTIMESTAMP,
    CreatedBy     text,
    SentAt        timestamp,
    Retries       integer NOT NULL DEFAULT 0
);

-- The mails not yet sent whose SendTime is empty or past and that have failed fewer than
-- MaxRetries times.
CREATE OR REPLACE FUNCTION SYSTEM.GetPendingMails(MaxRetries integer)
RETURNS SETOF SYSTEM.EmailQueue LANGUAGE sql AS $$
    SELECT * FROM SYSTEM.EmailQueue
    WHERE SentAt IS NULL
      AND (SendTime IS NULL OR SendTime <= LOCALTIMESTAMP)
      AND Retries < GetPendingMails.MaxRetries
    ORDER BY EmailId
$$;

-- A sent mail gets its SentAt; a failed one counts one more retry.
CREATE OR REPLACE FUNCTION SYSTEM.UpdateEmailStatus(EmailId integer, IsSuccess boolean)
RETURNS void LANGUAGE sql AS $$
    UPDATE SYSTEM.EmailQueue
    SET SentAt  = CASE WHEN UpdateEmailStatus.IsSuccess THEN LOCALTIMESTAMP ELSE SentAt END,
        Retries = Retries + CASE WHEN UpdateEmailStatus.IsSuccess THEN 0 ELSE 1 END
    WHERE EmailQueue.EmailId = UpdateEmailStatus.EmailId
$$;
