-- A list-server subscriber database (<Data>/listserver.mdb): the table the code creates for a new list
-- (CreateListServerAccessTable), for the list "listserver" (its default table name <list>_subscribers).
CREATE TABLE listserver_subscribers (ls_id VarChar(100), ls_first Varchar(250), ls_last VarChar(250), ls_email VarChar(250),
  ls_unsubscribed long NOT NULL DEFAULT 0, ls_company VarChar(250), CONSTRAINT PK_listserver_subscribers PRIMARY KEY (ls_id));
