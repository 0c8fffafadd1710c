-- Stand-in for a catalogue database on SQL Server: database Company1
CREATE TABLE company (cmpname_e TEXT, pri_ck TEXT, ph_alarm TEXT);
INSERT INTO company VALUES ('Example Company', 'Y', 'Y');
