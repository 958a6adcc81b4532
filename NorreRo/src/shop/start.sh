#!/usr/bin/env bash
# Starts the shop site on this machine: a private PostgreSQL cluster (the database; schema and sample data from
# App_Data/ on first start), fastcgi-mono-server4 (Mono's ASP.NET) and nginx, all on 127.0.0.1.
#   ./start.sh          start (or report the running site) and print its address
#   ./start.sh stop     stop all three
#   ./start.sh reset    stop, and drop the data (database, visit counter): the next start loads the sample data afresh
# Settings: SHOP_PORT (HTTP port, default 8090). The database port is the one in Web.config's ConnectionString.
# Runtime data (database, logs, nginx config) goes to .run/ in this folder.
set -euo pipefail
DIR="$(cd "$(dirname "$0")" && pwd)"
cd /   # every path below is absolute; postgres may not be allowed into the caller's folder
RUN="$DIR/.run"
PORT="${SHOP_PORT:-8090}"
DBPORT="$(sed -n 's/.*ConnectionString.*Port=\([0-9]*\).*/\1/p' "$DIR/Web.config")"
PGBIN="$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)"
ADDR="http://127.0.0.1:$PORT/default.aspx"

# PostgreSQL refuses to run as root: as root it runs as the user postgres.
if [ "$(id -u)" = 0 ]; then AS_PG=(runuser -u postgres --); else AS_PG=(); fi
PGDATA="$RUN/pgdata"
if [ "$(id -u)" = 0 ] && ! runuser -u postgres -- test -x "$DIR"; then
  # postgres cannot reach this folder (e.g. under /root): keep the cluster in /tmp instead
  PGDATA="/tmp/shop-pgdata-$(echo "$DIR" | md5sum | cut -c1-8)"
fi

alive() { [ -f "$1" ] && kill -0 "$(cat "$1")" 2>/dev/null; }

stop() {
  if alive "$RUN/nginx.pid"; then nginx -c "$RUN/nginx.conf" -p "$RUN/" -s stop 2>/dev/null || true; fi
  if alive "$RUN/fastcgi.pid"; then kill "$(cat "$RUN/fastcgi.pid")" 2>/dev/null || true; fi
  rm -f "$RUN/fastcgi.pid"
  if [ -f "$PGDATA/postmaster.pid" ]; then "${AS_PG[@]}" "$PGBIN/pg_ctl" -D "$PGDATA" -m fast -w stop >/dev/null || true; fi
  echo "shop site stopped"
}

if [ "${1:-}" = stop ]; then stop; exit 0; fi
if [ "${1:-}" = reset ]; then stop; rm -rf "$RUN" "$PGDATA" "$DIR/xmlCount.xml"; echo "shop data dropped"; exit 0; fi

mkdir -p "$RUN" "$DIR/pic"
[ -f "$DIR/bin/shop.dll" ] || dotnet build "$DIR/shop.csproj" -nologo -v q

# 1. the database
if [ ! -f "$PGDATA/PG_VERSION" ]; then
  mkdir -p "$PGDATA"
  [ "$(id -u)" = 0 ] && chown postgres: "$PGDATA"
  chmod 700 "$PGDATA"
  "${AS_PG[@]}" "$PGBIN/initdb" -D "$PGDATA" -U postgres -A trust -E UTF8 --locale=C.UTF-8 >"$RUN/initdb.log"
  FIRST=1
fi
if ! "${AS_PG[@]}" "$PGBIN/pg_ctl" -D "$PGDATA" status >/dev/null 2>&1; then
  "${AS_PG[@]}" "$PGBIN/pg_ctl" -D "$PGDATA" -w -l "$PGDATA/server.log" \
    -o "-p $DBPORT -c listen_addresses=127.0.0.1 -k $PGDATA" start >/dev/null
fi
if [ -n "${FIRST:-}" ]; then
  PSQL=("${AS_PG[@]}" "$PGBIN/psql" -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -p "$DBPORT" -U postgres)
  "${PSQL[@]}" -d postgres -c "CREATE ROLE shop LOGIN PASSWORD 'shop'" -c "CREATE DATABASE shop OWNER shop ENCODING 'UTF8'"
  "${PSQL[@]}" -d shop -c "SET ROLE shop" -f - < <(cat "$DIR/App_Data/schema.sql" "$DIR/App_Data/seed.sql")
fi

# 2. the visit counter's file (xmlCount.ascx)
[ -f "$DIR/xmlCount.xml" ] || printf '<?xml version="1.0" encoding="utf-8"?>\n<xmlCount><Count><Number>0</Number><Since>%s</Since></Count></xmlCount>\n' "$(date +%F)" >"$DIR/xmlCount.xml"

# 3. Mono's ASP.NET as a FastCGI server
if ! alive "$RUN/fastcgi.pid"; then
  rm -f "$RUN/fastcgi.sock"
  cd "$DIR"
  MONO_IOMAP=all LANG=C.UTF-8 nohup fastcgi-mono-server4 /applications=/:"$DIR"/ \
    /socket=unix /filename="$RUN/fastcgi.sock" /logfile="$RUN/fastcgi.log" /loglevels=Standard \
    >"$RUN/fastcgi.out" 2>&1 </dev/null &
  echo $! >"$RUN/fastcgi.pid"
fi

# 4. nginx in front of it
if ! alive "$RUN/nginx.pid"; then
  mkdir -p "$RUN/nginx"
  cat >"$RUN/nginx.conf" <<EOF
user $(id -un);
worker_processes 1;
pid $RUN/nginx.pid;
error_log $RUN/nginx/error.log;
events { worker_connections 64; }
http {
  access_log $RUN/nginx/access.log;
  client_body_temp_path $RUN/nginx/body;
  fastcgi_temp_path $RUN/nginx/fastcgi;
  proxy_temp_path $RUN/nginx/proxy;
  uwsgi_temp_path $RUN/nginx/uwsgi;
  scgi_temp_path $RUN/nginx/scgi;
  client_max_body_size 10m;
  include /etc/nginx/mime.types;
  server {
    listen 127.0.0.1:$PORT;
    root $DIR;
    location = / { return 302 /default.aspx; }
    location /images/ { }
    location / {
      fastcgi_pass unix:$RUN/fastcgi.sock;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
EOF
  nginx -c "$RUN/nginx.conf" -p "$RUN/"
fi

# 5. wait for the first page (Mono compiles the pages on first use)
for _ in $(seq 1 120); do
  code="$(curl -s -m 60 -o /dev/null -w '%{http_code}' "$ADDR" || true)"
  [ "$code" = 200 ] && break
  sleep 1
done
if [ "$code" != 200 ]; then
  echo "shop site did not answer (HTTP $code); see $RUN/fastcgi.log and $RUN/nginx/error.log" >&2
  exit 1
fi
echo "shop site: $ADDR"
