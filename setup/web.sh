#!/bin/bash
# The quarantine web site: builds and publishes it into build/site (pages, bin/, settings), then
# serves it on http://127.0.0.1:8080/ through Debian's nginx in front of fastcgi-mono-server4
# (Debian's xsp4 does not start under Mono 6.8). Idempotent; runs as root with no stdin.
set -euo pipefail
cd "$(dirname "$0")/.."
ROOT="$PWD"
export DEBIAN_FRONTEND=noninteractive
if ! command -v nginx >/dev/null || ! command -v fastcgi-mono-server4 >/dev/null; then
  apt-get install -y -q nginx mono-fastcgi-server4
fi

dotnet build -v q MEC.Quarantine.UI/MEC.Quarantine.UI.csproj

# nginx on 127.0.0.1:8080 hands every request to the Mono FastCGI server; the page names the
# code redirects to in another case are rewritten to the pages' files.
cat > /etc/nginx/conf.d/mec-quarantine.conf <<CONF
server {
    listen 127.0.0.1:8080;
    # the site's own request limit (ASP.NET's default maxRequestLength, 4 MB)
    client_max_body_size 4m;
    root $ROOT/build/site;
    rewrite (?i)^/(quarantine/)?quarresults\.aspx\$ /QuarResults.aspx last;
    rewrite (?i)^/(quarantine/)?newsearch\.aspx\$ /NewSearch.aspx last;
    rewrite (?i)^/(quarantine/)?pwlbl\.aspx\$ /Pwlbl.aspx last;
    rewrite (?i)^/SpamEmailDownload\.aspx\$ /spam_emaildownload.aspx last;
    rewrite (?i)^/spamitemcontent\.aspx\$ /spam_itemcontents.aspx last;
    location / {
        include /etc/nginx/fastcgi_params;
        fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        fastcgi_param PATH_INFO "";
        fastcgi_pass unix:/run/mec-quarantine.sock;
    }
}
CONF
rm -f /etc/nginx/sites-enabled/default

# The newest server bound to the socket gets the requests: this site's own server is started again.
pkill -f "fastcgi-mono-server4.exe /applications=/:$ROOT/build/site " && sleep 1
rm -f /run/mec-quarantine.sock
MONO_IOMAP=all MONO_TRACE_LISTENER=Console.Out nohup fastcgi-mono-server4 /applications=/:"$ROOT/build/site" /socket=unix:/run/mec-quarantine.sock \
  >/var/log/mec-quarantine.log 2>&1 </dev/null &
for i in $(seq 1 30); do [ -S /run/mec-quarantine.sock ] && break; sleep 1; done
chmod 666 /run/mec-quarantine.sock
if pgrep -x nginx >/dev/null; then nginx -s reload; else nginx; fi
echo "web: http://127.0.0.1:8080/ (build/site)"
