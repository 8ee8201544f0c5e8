#!/usr/bin/env bash
# Start na zastępnikach: serwer SQL z danymi startowymi, usługi zewnętrzne, potem IntegratorDokumentu
# ze schematami o podanych Id (np. 1,2) albo z jednym schematem dla dokumentu o podanym Id (np. 18 3). Porty: SQL_PORT (14330), SERWISY_PORT (5080).
set -euo pipefail
cd "$(dirname "$0")/../.."
ids="${1:?Podaj Id schematów, np. 1,2}"
sql_port="${SQL_PORT:-14330}"
serwisy_port="${SERWISY_PORT:-5080}"
for p in stubs/SerwerSql stubs/Serwisy examples/IntegratorDokumentu; do dotnet build -v q -nologo "$p" >/dev/null; done
dotnet stubs/SerwerSql/bin/Debug/net10.0/SerwerSql.dll --port "$sql_port" --script stubs/Erp/optima.sql \
  --script sql/integracje-wspolne.sql --script examples/IntegratorDokumentu/seed.sql > /dev/null &
sql_pid=$!
dotnet stubs/Serwisy/bin/Debug/net10.0/Serwisy.dll --port "$serwisy_port" --seed stubs/Serwisy/seed.json > /dev/null &
serwisy_pid=$!
trap 'kill $sql_pid $serwisy_pid 2>/dev/null || true' EXIT
for port in "$sql_port" "$serwisy_port"; do
  for _ in $(seq 1 100); do (echo > "/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.2; done
done
dotnet run --no-build --project examples/IntegratorDokumentu -- \
  "Data Source=127.0.0.1,$sql_port;Initial Catalog=firma;User ID=sa;Password=haslo" "$ids" ${2:+"$2"}
