-- The content-checking keyword database (<emailsecurity Path>/Data/avapicfg.mdb), read through the Access ODBC driver.
-- parent_id is the content-checking rule id, operand the keyword's operator code.
CREATE TABLE tb_contcheck_body_list (id INTEGER PRIMARY KEY, parent_id TEXT, words TEXT, operand INT);
CREATE TABLE tb_contcheck_subject_list (id INTEGER PRIMARY KEY, parent_id TEXT, words TEXT, operand INT);
