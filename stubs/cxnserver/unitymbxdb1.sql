-- Stand-in for the voice-mail server's first message database (UnityMbxDb1): a table for each view
-- that the program queries, with the columns that its queries name, and a new voice message in the
-- inbox of each sample subscriber. Times are UTC text, durations milliseconds.
CREATE TABLE vw_mailbox (MailboxObjectId TEXT, Description TEXT);
CREATE TABLE vw_folder (FolderObjectId TEXT, MailboxObjectId TEXT, Type INTEGER, UntouchedVoiceCnt INTEGER);
CREATE TABLE vw_message (MessageObjectId TEXT, MailboxObjectId TEXT, FolderObjectId TEXT, ArrivalTime TEXT,
    CallerAni TEXT, Duration INTEGER, Subject TEXT, Recent INTEGER, Type INTEGER);

INSERT INTO vw_mailbox VALUES ('mbx-jsmith', 'jsmith'), ('mbx-mjones', 'mjones');
INSERT INTO vw_folder VALUES ('inbox-jsmith', 'mbx-jsmith', 1, 1), ('inbox-mjones', 'mbx-mjones', 1, 1);
INSERT INTO vw_message VALUES
    (lower(hex(randomblob(16))), 'mbx-jsmith', 'inbox-jsmith', datetime('now', '-5 seconds'), '5550100', 6400,
     'Message from Smith & Sons (5550100)', 1, 2),
    (lower(hex(randomblob(16))), 'mbx-mjones', 'inbox-mjones', datetime('now', '-3 seconds'), '5550101', 12000,
     'Message from Jones & Co (5550101)', 1, 2);
