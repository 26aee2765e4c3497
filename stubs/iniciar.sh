#!/usr/bin/env bash
# Inicia el stand-in de SQL Server (127.0.0.1,1433) y la app en el stand-in de la plataforma
# (stubs/Host), que lee los comandos de la persona por la entrada estándar. Al salir detiene el servidor.
# Uso: stubs/iniciar.sh [carpeta de datos]   (por omisión ./datos; el cliente de ejemplo es Demo)
set -e
raiz=$(cd "$(dirname "$0")/.." && pwd)
datos=$(mkdir -p "${1:-$raiz/datos}" && cd "${1:-$raiz/datos}" && pwd)
dotnet build "$raiz/LectorQRCyvotor.sln" -nologo -v q -clp:ErrorsOnly >&2
bin=net10.0
sql="$datos/sqlserver"
[ -f "$sql/login.txt" ] || dotnet "$raiz/stubs/SqlServer/bin/Debug/$bin/SqlServer.dll" init "$sql" Demo >&2
dotnet "$raiz/stubs/SqlServer/bin/Debug/$bin/SqlServer.dll" "$sql" 1433 > "$datos/sqlserver.log" 2>&1 &
servidor=$!
trap 'kill $servidor 2>/dev/null' EXIT
until grep -q Escuchando "$datos/sqlserver.log"; do
    kill -0 $servidor 2>/dev/null || { cat "$datos/sqlserver.log" >&2; exit 1; }
    sleep 0.2
done
SSL_CERT_FILE="$sql/ca-bundle.pem" dotnet "$raiz/stubs/Host/bin/Debug/$bin/Host.dll" "$datos/telefono"
