# Starts the local stand-ins for ZenmeZa's servers. Source it from bash: . stubs/iniciar.sh
# SQL Server: stubs/SqlServer (TDS on SQLite, fresh data at each start) on 127.0.0.1:$SQL_PORTA
# (default 14330); exports SQL_SERVIDOR. S3: moto_server on 127.0.0.1:$S3_PORTA (default 14331);
# exports AWS_ENDPOINT_URL_S3. Makes the sample certificate. Logs and pid files:
# /tmp/zenmeza-<name>.{log,pid}.

_zz_raiz="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"

# _zz_servico NAME PORT COMMAND...: stops an earlier instance, starts COMMAND in the background,
# waits (at most 30 s) until 127.0.0.1:PORT answers.
_zz_servico() {
    local nome=$1 porta=$2 pid=/tmp/zenmeza-$1.pid log=/tmp/zenmeza-$1.log i
    shift 2
    if [ -f "$pid" ] && kill "$(cat "$pid")" 2>/dev/null; then
        for i in $(seq 50); do kill -0 "$(cat "$pid")" 2>/dev/null || break; sleep 0.1; done
    fi
    nohup "$@" >"$log" 2>&1 &
    echo $! >"$pid"
    for i in $(seq 150); do
        kill -0 "$(cat "$pid")" 2>/dev/null || break
        (exec 3<>"/dev/tcp/127.0.0.1/$porta") 2>/dev/null && return 0
        sleep 0.2
    done
    echo "$nome did not start on port $porta:" >&2
    cat "$log" >&2
    return 1
}

SQL_PORTA="${SQL_PORTA:-14330}"
dotnet build "$_zz_raiz/stubs/SqlServer" -c Release -nologo -v q >/tmp/zenmeza-sqlserver-build.log 2>&1 \
    || { cat /tmp/zenmeza-sqlserver-build.log >&2; return 1; }
_zz_servico sqlserver "$SQL_PORTA" dotnet "$_zz_raiz/stubs/SqlServer/bin/Release/net10.0/SqlServer.dll" "$SQL_PORTA" \
    && export SQL_SERVIDOR="127.0.0.1,$SQL_PORTA"

# S3: moto's S3 server on 127.0.0.1:$S3_PORTA (default 14331), found by the AWS SDK through
# AWS_ENDPOINT_URL_S3; the bucket and each attachment of dados.sql, from stubs/S3/anexo.pdf.
S3_PORTA="${S3_PORTA:-14331}"
export AWS_ENDPOINT_URL_S3="http://127.0.0.1:$S3_PORTA" AWS_ACCESS_KEY_ID=teste AWS_SECRET_ACCESS_KEY=teste AWS_DEFAULT_REGION=sa-east-1
_zz_servico s3 "$S3_PORTA" moto_server -H 127.0.0.1 -p "$S3_PORTA" || return 1
aws s3 mb s3://arquivos-sistemas >/dev/null || return 1
for _zz_chave in $(grep -o "'anexos/[^']*'" "$_zz_raiz/stubs/SqlServer/dados.sql" | tr -d "'"); do
    aws s3 cp "$_zz_raiz/stubs/S3/anexo.pdf" "s3://arquivos-sistemas/$_zz_chave" --only-show-errors || return 1
done

# The sample certificate: self-signed, CN NAME:CPF with the CPF of the interested party's
# representative in dados.sql; /tmp/zenmeza/certificado.pfx, password "senha".
mkdir -p /tmp/zenmeza
openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=MARIA SOUZA:12345678909" \
    -keyout /tmp/zenmeza/chave.pem -out /tmp/zenmeza/certificado.pem 2>/dev/null \
    && openssl pkcs12 -export -inkey /tmp/zenmeza/chave.pem -in /tmp/zenmeza/certificado.pem \
        -out /tmp/zenmeza/certificado.pfx -passout pass:senha -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
