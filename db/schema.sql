-- The tables that LiveProtect reads and writes, and the user of src/App.config's connection string.
CREATE DATABASE IF NOT EXISTS liveprotect;
CREATE USER IF NOT EXISTS 'liveprotect'@'localhost' IDENTIFIED BY 'liveprotect';
GRANT ALL ON liveprotect.* TO 'liveprotect'@'localhost';
USE liveprotect;

CREATE TABLE IF NOT EXISTS tbl_account (
	id_account INT AUTO_INCREMENT PRIMARY KEY,
	tUsername VARCHAR(255) NOT NULL UNIQUE
);

CREATE TABLE IF NOT EXISTS tbl_protect (
	id INT AUTO_INCREMENT PRIMARY KEY,
	tUsername VARCHAR(255) NOT NULL,
	tFname VARCHAR(1024) NOT NULL,
	bLiveProtect TINYINT(1) NOT NULL DEFAULT 0,
	dLastprotecdate DATETIME NULL,
	dModDate DATETIME NULL
);

CREATE TABLE IF NOT EXISTS tbl_liveBackupFilesToBeProcessed (
	id INT AUTO_INCREMENT PRIMARY KEY,
	tUsername VARCHAR(255) NOT NULL,
	tFilename VARCHAR(1024) NOT NULL,
	id_account INT NOT NULL,
	bIsProsessed TINYINT(1) NOT NULL DEFAULT 0,
	dLastprotecdate DATETIME NULL,
	dModDate DATETIME NULL
);
