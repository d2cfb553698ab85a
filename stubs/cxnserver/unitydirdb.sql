-- Stand-in for the voice-mail server's directory database (UnityDirDb): a table for each view that
-- the program queries, with the columns that its queries name, and a few sample rows.
CREATE TABLE vw_vmsserver (HostName TEXT);
CREATE TABLE vw_MailboxStoreMap (MailDatabase TEXT);
CREATE TABLE vw_subscriber (ObjectId TEXT, Alias TEXT, DtmfAccessId TEXT);
CREATE TABLE vw_notificationdevicesmtp (SubscriberObjectId TEXT, SmtpAddress TEXT);

INSERT INTO vw_vmsserver VALUES ('cxnpub.example'), ('cxnsub.example');
INSERT INTO vw_MailboxStoreMap VALUES ('UnityMbxDb1');
INSERT INTO vw_subscriber VALUES ('sub-jsmith', 'jsmith', '3189'), ('sub-mjones', 'mjones', '3190');
INSERT INTO vw_notificationdevicesmtp VALUES ('sub-jsmith', '5550103189@page.att.net'),
    ('sub-mjones', 'mjones@mail.example');
