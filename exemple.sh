#!/usr/bin/env bash
# Runs the example; PostgreSQL and the Avomark stand-in server are started here.
. "$(dirname "$0")/environnement.sh"
dotnet run --no-build --project exemple/Exemple.csproj
