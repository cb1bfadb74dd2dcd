-- The tables and columns that Connector reads and writes.
CREATE TABLE lsysusuarios (sysUsuario SMALLINT NOT NULL PRIMARY KEY, sysPowerBIEmail NVARCHAR(255), sysPowerBIAccess SMALLINT NOT NULL);
CREATE TABLE lsysPowerBIAreas (sysPowerBIArea NVARCHAR(50) NOT NULL PRIMARY KEY, sysAplicacionSW NVARCHAR(50) NOT NULL);
CREATE TABLE lsysUsuariosPowerBIAreas (sysUsuario SMALLINT NOT NULL, sysPowerBIArea NVARCHAR(50) NOT NULL);
CREATE TABLE lsysAplicaciones (sysversionDatos NVARCHAR(20));
CREATE TABLE lsysIni (sysGrupo SMALLINT NOT NULL, sysUsuario SMALLINT NOT NULL, sysFicheroIni NVARCHAR(50) NOT NULL, sysSeccion NVARCHAR(50) NOT NULL, sysItem NVARCHAR(50) NOT NULL, sysContenidoIni NVARCHAR(4000));
CREATE TABLE lsysPowerBILicenses (sysAplicacionSW NVARCHAR(50) NOT NULL PRIMARY KEY, sysDescripcion NVARCHAR(255) NOT NULL);
CREATE TABLE lsysEmpresasUsuario (sysUsuario SMALLINT NOT NULL, sysGrupo SMALLINT NOT NULL);
CREATE TABLE lsysEmpresasPerfil (sysPerfil SMALLINT NOT NULL, sysGrupo SMALLINT NOT NULL);
CREATE TABLE lsysPerfilesUsuario (sysPerfil SMALLINT NOT NULL, sysUsuario SMALLINT NOT NULL);
CREATE TABLE Empresas (CodigoEmpresa SMALLINT NOT NULL PRIMARY KEY);
