#!/usr/bin/env bash
# Starts MariaDB when it isn't running, then loads db/schema.sql (run as root).
set -e
if ! mysqladmin ping --silent >/dev/null 2>&1; then
	mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
	(mysqld_safe >/dev/null 2>&1 &)
	for i in $(seq 60); do mysqladmin ping --silent >/dev/null 2>&1 && break; sleep 1; done
fi
mysql < "$(dirname "$0")/schema.sql"
