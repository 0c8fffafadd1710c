-- Stand-in for SQL Server's master database: its logins
CREATE TABLE logins (name TEXT, password TEXT);
INSERT INTO logins VALUES ('sa', '<SA_PASSWORD>'), ('vwuser', '<VWUSER_PASSWORD>');
