#!/bin/bash
# The web host, the service W3SVC:
#   ServiceCensusCore/web.sh <port> [<fastcgi port>]
# nginx listens on 127.0.0.1:<port> and passes /connect/ over FastCGI to fastcgi-mono-server4 on
# 127.0.0.1:<fastcgi port> (default <port> + 1), which serves this folder as the application
# /connect. Both run in the foreground of this script. The installation is $VN_HOME (default
# /var/lib/vn), which the application reads too; the run files go to $VN_HOME/services/W3SVC and
# this script's process ID to $VN_HOME/services/W3SVC.lock, so that VNSetupNet's stopsvc and
# startsvc stop and start it as the service W3SVC. SIGTERM stops both and removes the lock file;
# so does the end of either.
port=${1:?usage: web.sh <port> [<fastcgi port>]}
fastcgi=${2:-$((port + 1))}
site=$(cd "$(dirname "$0")" && pwd)
export VN_HOME=${VN_HOME:-/var/lib/vn}
run=$VN_HOME/services/W3SVC
lock=$VN_HOME/services/W3SVC.lock
mkdir -p "$run/temp" || exit 1
cat > "$run/nginx.conf" <<CONF
worker_processes 1;
pid $run/nginx.pid;
error_log $run/error.log;
events { worker_connections 64; }
http {
  access_log $run/access.log;
  client_body_temp_path $run/temp/body;
  fastcgi_temp_path $run/temp/fastcgi;
  proxy_temp_path $run/temp/proxy;
  uwsgi_temp_path $run/temp/uwsgi;
  scgi_temp_path $run/temp/scgi;
  server {
    listen 127.0.0.1:$port;
    root $site;
    location /connect/ {
      fastcgi_pass 127.0.0.1:$fastcgi;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
CONF

echo $$ > "$lock"
stop() {
    kill -TERM $fastcgi_pid $nginx_pid 2>/dev/null
    wait
    rm -f "$lock"
    exit 0
}
trap stop TERM INT

fastcgi-mono-server4 /applications=/connect:"$site"/ /socket=tcp:127.0.0.1:$fastcgi >"$run/fastcgi.log" 2>&1 &
fastcgi_pid=$!
nginx -p "$run" -e "$run/error.log" -c "$run/nginx.conf" -g 'daemon off;' >"$run/nginx.log" 2>&1 &
nginx_pid=$!
wait -n
stop
