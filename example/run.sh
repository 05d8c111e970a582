#!/usr/bin/env bash
# Starts the example host: MariaDB with the sample company database, then the engine's run.
set -euo pipefail
cd "$(dirname "$0")/.."
bash stubs/mariadb.sh
mariadb -h 127.0.0.1 -P 3407 -u facts -pfacts -e "DROP DATABASE IF EXISTS company; CREATE DATABASE company;"
mariadb -h 127.0.0.1 -P 3407 -u facts -pfacts company < example/company.sql
dotnet build example -v q -nologo
export QB_DATA_FOLDER=/tmp/factsengine-example ACE_CompanyCountry=Canada MONO_IOMAP=all
xvfb-run -n $((RANDOM + 100)) -a mono example/bin/Debug/net48/Example.exe \
    '<FactsEngineConfig IsEngineTurnedOn="true" IsMultiUserSupportForFactsTurnedOn="false" WaitTimeAfterFileOpenInSeconds="30" QueryTimeOutInSeconds="15" />' \
    ControlledRelease=true OptInStatus=true CFOpen=true \
    'ConnectionString=Server=127.0.0.1;Port=3407;User ID=facts;Password=facts;Database=company' \
    PreferenceCount CompanyCountry
