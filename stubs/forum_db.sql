-- Stand-in for the forum's MySQL database: core_members with the four columns the program reads.
CREATE DATABASE IF NOT EXISTS forum_db;
CREATE USER IF NOT EXISTS 'forum_user'@'localhost' IDENTIFIED BY 'forum_password';
GRANT ALL PRIVILEGES ON forum_db.* TO 'forum_user'@'localhost';
USE forum_db;
CREATE TABLE IF NOT EXISTS core_members (
    member_id INT NOT NULL PRIMARY KEY,
    members_seo_name VARCHAR(255) NOT NULL,
    members_pass_salt VARCHAR(22) NULL,
    members_pass_hash VARCHAR(255) NULL
);
