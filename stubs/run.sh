#!/usr/bin/env bash
# Stand-in for nopCommerce's store (not its source): starts the Paytrail API stand-in and the store host that runs the plugin.
#
#   bash stubs/run.sh [--no-build] [--urls http://127.0.0.1:5000] [--paytrail-urls https://127.0.0.1:5443]
#
# Builds both programs (unless --no-build), starts the Paytrail stand-in, then the store with PAYTRAIL_API_URL pointing
# at the stand-in and SSL_CERT_FILE naming the stand-in's certificate (so the store trusts it). Prints the store's
# address; stops the stand-in when the store stops (Ctrl+C).
set -euo pipefail

cd "$(dirname "$0")/.."

build=1
urls="http://127.0.0.1:5000"
paytrail_urls="https://127.0.0.1:5443"
while [ $# -gt 0 ]; do
    case "$1" in
        --no-build) build=0 ;;
        --urls) urls="$2"; shift ;;
        --paytrail-urls) paytrail_urls="$2"; shift ;;
        *) echo "unknown option: $1" >&2; exit 2 ;;
    esac
    shift
done
paytrail_url="${paytrail_urls%%;*}"
store_url="${urls%%;*}"

if [ "$build" = 1 ]; then
    dotnet build stubs/Paytrail/Paytrail.csproj
    dotnet build stubs/NopHost/NopHost.csproj
fi

work="$(mktemp -d)"
pem="$work/paytrail.pem"
paytrail_pid=""
host_pid=""
stop() {
    [ -n "$host_pid" ] && kill "$host_pid" 2>/dev/null || true
    [ -n "$paytrail_pid" ] && kill "$paytrail_pid" 2>/dev/null || true
    wait 2>/dev/null || true
    rm -rf "$work"
}
trap stop EXIT
trap 'exit 130' INT TERM

# wait_for URL PID [CURL OPTIONS]: until the address answers, or fail when the process has ended or after 60 s
wait_for() {
    local url="$1" pid="$2"; shift 2
    for _ in $(seq 1 120); do
        if ! kill -0 "$pid" 2>/dev/null; then
            echo "the program for $url stopped" >&2
            return 1
        fi
        if curl -s -o /dev/null "$@" "$url"; then
            return 0
        fi
        sleep 0.5
    done
    echo "no answer from $url" >&2
    return 1
}

PAYTRAIL_CERT_PEM="$pem" dotnet run --no-build --project stubs/Paytrail -- --urls "$paytrail_urls" &
paytrail_pid=$!
until [ -s "$pem" ]; do
    kill -0 "$paytrail_pid" 2>/dev/null || { echo "the Paytrail stand-in stopped" >&2; exit 1; }
    sleep 0.5
done
wait_for "$paytrail_url/" "$paytrail_pid" --cacert "$pem"
echo "Paytrail stand-in: $paytrail_url"

PAYTRAIL_API_URL="$paytrail_url" SSL_CERT_FILE="$pem" dotnet run --no-build --project stubs/NopHost -- --urls "$urls" &
host_pid=$!
wait_for "$store_url/" "$host_pid"
echo "Store: $store_url/"

wait "$host_pid"
