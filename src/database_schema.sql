-- Licence database of the organizer: the devices allowed to open it, and each start of it.
CREATE DATABASE IF NOT EXISTS app_tool_organizer;
USE app_tool_organizer;

CREATE TABLE IF NOT EXISTS registered_devices (
    device_id VARCHAR(64) NOT NULL PRIMARY KEY,
    device_name VARCHAR(255) NOT NULL,
    email VARCHAR(255) NOT NULL,
    registration_date DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    last_access DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS access_logs (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    device_id VARCHAR(64) NOT NULL,
    access_time DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);
