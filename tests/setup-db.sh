#!/bin/bash
# Installs Mono and MariaDB when missing (Debian, as root), starts MariaDB in its
# default strict sql_mode, and creates the databases and user that the App.config
# files of the tests and the example name.
set -e
if ! command -v mono > /dev/null || ! command -v mariadbd > /dev/null; then
	apt-get update -qq
	DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-devel mariadb-server > /dev/null
fi
if ! mysqladmin ping > /dev/null 2>&1; then
	mkdir -p /run/mysqld
	chown mysql:mysql /run/mysqld
	mysqld_safe > /dev/null 2>&1 &
	for i in $(seq 60); do
		mysqladmin ping > /dev/null 2>&1 && break
		sleep 1
	done
fi
mysql <<'SQL'
SET GLOBAL sql_mode = DEFAULT;
CREATE DATABASE IF NOT EXISTS galbenia_test;
CREATE DATABASE IF NOT EXISTS galbenia;
CREATE USER IF NOT EXISTS 'galbenia'@'localhost' IDENTIFIED BY 'galbenia';
CREATE USER IF NOT EXISTS 'galbenia'@'127.0.0.1' IDENTIFIED BY 'galbenia';
GRANT ALL ON galbenia_test.* TO 'galbenia'@'localhost', 'galbenia'@'127.0.0.1';
GRANT ALL ON galbenia.* TO 'galbenia'@'localhost', 'galbenia'@'127.0.0.1';
SQL
