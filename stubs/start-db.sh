#!/usr/bin/env bash
# Stand-in for the Tracker database (SQL Anywhere, which can't be had here): starts MariaDB on 127.0.0.1:3307
# with its data in stubs/data, creates the database Tracker from src/Tracker.sql on first start, and starts
# stubs/Forwarder.cs on SQL Anywhere's port 2638. Usage: stubs/start-db.sh [publisher]  (default HO)
set -e
cd "$(dirname "$0")"
d=$PWD/data
me=$(whoami)
db() { mariadb --no-defaults -S "$d/sock" -u "$me" "$@"; }
if [ ! -d "$d/db" ]; then
    mkdir -p "$d"
    mariadb-install-db --no-defaults --datadir="$d/db" --user="$me" >"$d/install.log"
    new=1
fi
mariadbd --no-defaults --datadir="$d/db" --socket="$d/sock" --pid-file="$d/pid" --bind-address=127.0.0.1 --port=3307 --user="$me" >"$d/mariadb.log" 2>&1 &
until db -e '' 2>/dev/null; do sleep 0.5; done
if [ -n "$new" ]; then
    db -e "CREATE DATABASE Tracker; CREATE USER tracker@localhost IDENTIFIED BY 'tracker'; GRANT ALL ON Tracker.* TO tracker@localhost;"
    db Tracker <../src/Tracker.sql
fi
mcs -out:"$d/Forwarder.exe" Forwarder.cs
nohup mono "$d/Forwarder.exe" 2638 3307 "${1:-HO}" >"$d/forwarder.log" 2>&1 &
echo "Tracker stand-in: MariaDB on 127.0.0.1:3307, forwarder on 127.0.0.1:2638"
