#!/usr/bin/env bash
# Stand-in for the host's company database server: starts a throwaway MariaDB (Debian's mariadb-server)
# on 127.0.0.1:3407 unless it already runs, with user facts/facts and an empty database "company".
set -euo pipefail
dir=/tmp/factsengine-mariadb
socket=$dir/mysqld.sock
if mariadb-admin --socket=$socket ping >/dev/null 2>&1; then
    exit 0
fi
rm -rf $dir
mkdir -p $dir
options="--no-defaults --datadir=$dir/data --lower-case-table-names=1 --user=root"
mariadb-install-db $options --auth-root-authentication-method=socket >$dir/install.log 2>&1
mariadbd $options --socket=$socket --port=3407 --bind-address=127.0.0.1 --skip-name-resolve --pid-file=$dir/mysqld.pid >$dir/server.log 2>&1 &
for i in $(seq 60); do
    mariadb-admin --socket=$socket ping >/dev/null 2>&1 && break
    sleep 0.5
done
mariadb --socket=$socket -e "CREATE DATABASE company; CREATE USER 'facts'@'127.0.0.1' IDENTIFIED BY 'facts'; GRANT ALL ON *.* TO 'facts'@'127.0.0.1';"
