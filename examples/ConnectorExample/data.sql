-- Sample rows for the example: two users with access, one without, areas, licence types, companies and roles.
INSERT INTO lsysusuarios VALUES (1, 'admin@example.com', 1), (2, 'ana@example.com', 1), (3, 'off@example.com', 0);
INSERT INTO lsysPowerBIAreas VALUES ('Sales', 'PBI01'), ('Finance', 'PBI02');
INSERT INTO lsysUsuariosPowerBIAreas VALUES (1, 'Sales'), (1, 'Finance'), (2, 'Sales'), (3, 'Sales');
INSERT INTO lsysPowerBILicenses VALUES ('PBI01', 'Sales analytics'), ('PBI02', 'Finance analytics');
INSERT INTO lsysAplicaciones VALUES ('1.2.0'), ('1.3.0');
INSERT INTO Empresas VALUES (0), (1), (2), (3);
INSERT INTO lsysPerfilesUsuario VALUES (5, 2);
INSERT INTO lsysEmpresasPerfil VALUES (5, 2);
