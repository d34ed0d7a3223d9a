#!/usr/bin/env bash
# Stand-in browser profiles: no Chrome, Edge or Firefox is installed here. This lays a small
# profile tree that the program cleans for real: DIR/Local stands for the local AppData folder
# (XDG_DATA_HOME) and DIR/Roaming for the roaming one (XDG_CONFIG_HOME).
# Usage: stubs/browser-profiles.sh DIR   (needs the sqlite3 command)
set -euo pipefail
dir=${1:?usage: browser-profiles.sh DIR}
local_dir="$dir/Local"
roaming_dir="$dir/Roaming"

# Hosts in every database: example.hu exactly, with a leading dot and a subdomain, the default
# domain, and two hosts that must survive.
hosts=(example.hu .example.hu www.sub.example.hu ingatlanbazar.hu notexample.hu other.com)

cookie_db() { # FILE TABLE COLUMN
    mkdir -p "$(dirname "$1")"
    { echo "CREATE TABLE $2 (id INTEGER PRIMARY KEY, $3 TEXT, name TEXT);"
      for h in "${hosts[@]}"; do echo "INSERT INTO $2 ($3, name) VALUES ('$h', 'sid');"; done
    } | sqlite3 "$1"
}

cache_files() { # PROFILE FOLDER...
    local profile=$1; shift
    for c in "$@"; do mkdir -p "$profile/$c"; echo data > "$profile/$c/f_000001"; done
}

chromium_caches() {
    cache_files "$1" Cache "Code Cache" "Service Worker/CacheStorage" "Service Worker/CacheStorage/abc/index-dir"
}

chrome="$local_dir/Google/Chrome/User Data"
cookie_db "$chrome/Default/Network/Cookies" cookies host_key
chromium_caches "$chrome/Default"
# A profile holding both the newer and the older cookie database.
cookie_db "$chrome/Profile 2/Network/Cookies" cookies host_key
cookie_db "$chrome/Profile 2/Cookies" cookies host_key
chromium_caches "$chrome/Profile 2"
# A folder with a cache but no cookie database is not a profile and is left alone.
cache_files "$chrome/System Profile" Cache

edge="$local_dir/Microsoft/Edge/User Data"
cookie_db "$edge/Profile 1/Cookies" cookies host_key
chromium_caches "$edge/Profile 1"

cookie_db "$roaming_dir/Mozilla/Firefox/Profiles/abcd.default-release/cookies.sqlite" moz_cookies host
cache_files "$local_dir/Mozilla/Firefox/Profiles/abcd.default-release" cache2
