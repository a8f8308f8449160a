#!/usr/bin/env bash
# Starts the SQL Server stand-in (stubs/SqlServerStandIn) with the setup scripts and the sample
# (stubs/Sample), then the server pointed at it through ConnectionStrings:SystemDb.
set -euo pipefail
cd "$(dirname "$0")/.."
port=${STANDIN_PORT:-14330}; db=Allevik.Platform.Server/Database
dotnet build stubs/SqlServerStandIn -v q -nologo
dotnet run --no-build --project stubs/SqlServerStandIn -- --port "$port" --data "${STANDIN_DATA:-${TMPDIR:-/tmp}/allevik-standin}" \
  --db SystemDb=$db/001-SystemDb.sql,$db/008-WebPreferences.sql,stubs/Sample/system-sample.sql \
  --db FIRMA1=$db/002-CompanyDb.sql,stubs/Sample/company-sample.sql &
trap 'kill $!' EXIT
until (exec 3<>/dev/tcp/localhost/"$port") 2>/dev/null; do sleep 0.5; done
dotnet run --project Allevik.Platform.Server --urls "${URLS:-http://localhost:5080}" \
  --ConnectionStrings:SystemDb="Server=localhost,$port;Database=SystemDb;User ID=sa;Password=x;Encrypt=False;TrustServerCertificate=True"
