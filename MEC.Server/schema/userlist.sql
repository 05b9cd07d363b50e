-- The SMTP user list (<emailsecurity Path>/Data/userlist.mdb): rows are inserted by position, guid ("{...}") then mail.
CREATE TABLE usertable (guid TEXT, mail TEXT);
