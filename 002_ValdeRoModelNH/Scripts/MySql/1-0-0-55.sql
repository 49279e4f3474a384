-- Workspaces move from FilesystemFolder/FilesystemEntry rows to a FilesystemNode tree; DbManager then
-- runs FilesystemNodeConverter to fill it.

CREATE TABLE IF NOT EXISTS valdero_FilesystemNode (
  `Identity` INT NOT NULL AUTO_INCREMENT,
  Id BINARY(16) NOT NULL,
  CreatedOn DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  FilesystemId BINARY(16) NOT NULL,
  ParentIdentity INT NULL,
  TargetShortcut BINARY(16) NULL,
  Name VARCHAR(255) NOT NULL,
  NodeType INT NOT NULL DEFAULT 0,
  ModifiedOn DATETIME NULL,
  DeletedOn DATETIME NULL,
  Version INT NOT NULL DEFAULT 0,
  Children BLOB NULL,
  UNIQUE KEY (Id),
  KEY (FilesystemId),
  PRIMARY KEY (`Identity`)
);

INSERT INTO valdero_OnPremSetting (SettingKey, SettingValue) VALUES ('SchemaVersion', '1.0.0.55') ON DUPLICATE KEY UPDATE SettingValue = '1.0.0.55', ModifiedOn = CURRENT_TIMESTAMP;
