-- Schema for the tables that Models/DBContext.cs names (table = DbSet name, columns = the model's properties).
CREATE TABLE IF NOT EXISTS ntrcn_usuarios (
  id INT AUTO_INCREMENT PRIMARY KEY,
  idRol INT NOT NULL,
  idExterno VARCHAR(100),
  nombre VARCHAR(200) NOT NULL,
  imagen TEXT,
  numeroDocumento VARCHAR(50) NOT NULL,
  fechaNacimiento DATETIME NOT NULL,
  genero VARCHAR(20) NOT NULL,
  tipoMatricula VARCHAR(50),
  numeroMatricula VARCHAR(50),
  firma TEXT,
  piso VARCHAR(50),
  area VARCHAR(100),
  unidad VARCHAR(100),
  pushNotificationID VARCHAR(500),
  activo INT NOT NULL DEFAULT 1,
  token VARCHAR(200) COLLATE utf8mb4_bin,
  fechaCreacion DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  fechaModificacion DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  fechaEliminacion DATETIME,
  fechaUltimoLogin DATETIME
);

CREATE TABLE IF NOT EXISTS ntrcn_pacientes (
  id INT AUTO_INCREMENT PRIMARY KEY,
  episodio VARCHAR(50) NOT NULL,
  nhc VARCHAR(50),
  nombre VARCHAR(200),
  edad VARCHAR(20),
  unidad VARCHAR(100),
  cama VARCHAR(50),
  servicio VARCHAR(100),
  profesionalResponsable VARCHAR(200),
  financiador VARCHAR(200),
  fechaInternacion DATETIME NOT NULL,
  motivoInternacion TEXT,
  seguimientoDieta INT,
  obsGeneral TEXT,
  ayuno INT,
  ayunoDesde DATETIME,
  ayunoHasta DATETIME,
  presionSistolica DECIMAL(10,2),
  presionDiastolica DECIMAL(10,2),
  fechaHoraPresion DATETIME,
  peso DECIMAL(10,2),
  fechaHoraPeso DATETIME,
  talla DECIMAL(10,2),
  fechaHoraTalla DATETIME,
  glucemia DECIMAL(10,2),
  fechaHoraGlucemia DATETIME,
  fechaEliminacion DATETIME
);

CREATE TABLE IF NOT EXISTS ntrcn_alergias (
  id INT AUTO_INCREMENT PRIMARY KEY,
  codigo VARCHAR(50) NOT NULL,
  nombre VARCHAR(200) NOT NULL,
  fechaEliminacion DATETIME
);

CREATE TABLE IF NOT EXISTS ntrcn_etiquetas (
  id INT AUTO_INCREMENT PRIMARY KEY,
  codigo VARCHAR(50) NOT NULL,
  nombre VARCHAR(200) NOT NULL,
  tipo VARCHAR(50),
  colorFrente VARCHAR(20),
  colorFondo VARCHAR(20),
  fechaEliminacion DATETIME
);

CREATE TABLE IF NOT EXISTS ntrcn_cpas (
  id INT AUTO_INCREMENT PRIMARY KEY,
  codigo VARCHAR(50) NOT NULL,
  nombre VARCHAR(300) NOT NULL,
  fechaEliminacion DATETIME
);

CREATE TABLE IF NOT EXISTS ntrcn_dietas (
  id INT AUTO_INCREMENT PRIMARY KEY,
  nombre VARCHAR(200) NOT NULL,
  fechaEliminacion DATETIME
);

-- Which CPA codes make up each diet; the view below turns them into one sorted key per diet.
CREATE TABLE IF NOT EXISTS ntrcn_dietas_cpas (
  idDieta INT NOT NULL,
  codigoCpa VARCHAR(50) NOT NULL,
  PRIMARY KEY (idDieta, codigoCpa)
);

CREATE OR REPLACE VIEW v_ntrcn_dietas_cpa_reversa AS
  SELECT d.id AS idDieta, d.nombre AS nombreDieta,
         GROUP_CONCAT(dc.codigoCpa ORDER BY dc.codigoCpa SEPARATOR ',') AS cpasOrdered
  FROM ntrcn_dietas d JOIN ntrcn_dietas_cpas dc ON dc.idDieta = d.id
  WHERE d.fechaEliminacion IS NULL
  GROUP BY d.id, d.nombre;

CREATE TABLE IF NOT EXISTS ntrcn_pacientes_alergias (
  id INT AUTO_INCREMENT PRIMARY KEY,
  idPaciente INT NOT NULL,
  idAlergia INT NOT NULL,
  fechaEliminacion DATETIME
);

CREATE TABLE IF NOT EXISTS ntrcn_pacientes_etiquetas (
  id INT AUTO_INCREMENT PRIMARY KEY,
  idPaciente INT NOT NULL,
  idEtiqueta INT NOT NULL,
  fechaEliminacion DATETIME
);

CREATE TABLE IF NOT EXISTS ntrcn_pacientes_dietas (
  id INT AUTO_INCREMENT PRIMARY KEY,
  idPaciente INT NOT NULL,
  numeroOrdenMedica VARCHAR(50),
  fechaOrdenMedica DATETIME,
  idDieta INT,
  observacion TEXT,
  fechaEliminacion DATETIME
);

CREATE TABLE IF NOT EXISTS ntrcn_pacientes_novedades (
  id INT AUTO_INCREMENT PRIMARY KEY,
  idUsuario INT,
  idPaciente INT NOT NULL,
  idPacienteNovedadTipo INT NOT NULL,
  fecha DATETIME NOT NULL,
  valorAnterior TEXT,
  valorActual TEXT,
  leida INT NOT NULL DEFAULT 0,
  fechaEliminacion DATETIME
);

CREATE TABLE IF NOT EXISTS usuarios_credenciales (
  Id VARBINARY(255) PRIMARY KEY,
  PublicKey BLOB NOT NULL,
  SignCount INT NOT NULL DEFAULT 0,
  Transports TEXT,
  IsBackupEligible TINYINT(1) NOT NULL DEFAULT 0,
  IsBackedUp TINYINT(1) NOT NULL DEFAULT 0,
  AttestationObject BLOB,
  AttestationClientDataJson BLOB,
  DevicePublicKeys TEXT,
  UserId VARCHAR(100),
  Descriptor TEXT,
  DescriptorId VARCHAR(400),
  UserHandle INT NOT NULL,
  AttestationFormat VARCHAR(50),
  RegDate DATETIME NOT NULL,
  DeviceGuid VARCHAR(200)
);

-- A small diet catalogue, so that a medical order's CPA codes can map to a diet.
INSERT IGNORE INTO ntrcn_dietas (id, nombre) VALUES (1, 'DIETA GENERAL'), (2, 'DIETA HIPOSODICA'), (3, 'DIETA PARA DIABETICOS');
INSERT IGNORE INTO ntrcn_dietas_cpas (idDieta, codigoCpa) VALUES (1, '90001'), (2, '90001'), (2, '90002'), (3, '90003');
