#!/usr/bin/env bash
# with-cloud.sh COMMAND... : runs COMMAND with a local S3 replacement (moto) serving stubs/cloud/s3/<bucket>/<key>;
# the AWS SDK reaches it through AWS_ENDPOINT_URL_S3. Exits with COMMAND's exit code.
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
[ $# -gt 0 ] || { echo "usage: $0 COMMAND..." >&2; exit 2; }

export AWS_ACCESS_KEY_ID="${AWS_ACCESS_KEY_ID:-local}" AWS_SECRET_ACCESS_KEY="${AWS_SECRET_ACCESS_KEY:-local}"
export AWS_DEFAULT_REGION="${AWS_DEFAULT_REGION:-us-east-1}" AWS_EC2_METADATA_DISABLED=true

port="$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')"
log="$(mktemp -t moto.XXXXXX.log)"
moto_server -H 127.0.0.1 -p "$port" >"$log" 2>&1 &
moto_pid=$!
cleanup() { kill "$moto_pid" 2>/dev/null || true; wait "$moto_pid" 2>/dev/null || true; rm -f "$log"; }
trap cleanup EXIT
trap 'exit 130' INT TERM

url="http://127.0.0.1:$port"
for _ in $(seq 100); do
    python3 -c "import urllib.request,sys; urllib.request.urlopen(sys.argv[1], timeout=1)" "$url/moto-api/" 2>/dev/null && break
    kill -0 "$moto_pid" 2>/dev/null || { cat "$log" >&2; exit 1; }
    sleep 0.1
done

for dir in "$here"/s3/*/; do
    bucket="$(basename "$dir")"
    { aws --endpoint-url "$url" s3api create-bucket --bucket "$bucket" &&
      aws --endpoint-url "$url" s3 sync --quiet "$dir" "s3://$bucket/"; } >>"$log" 2>&1 || { cat "$log" >&2; exit 1; }
done

export AWS_ENDPOINT_URL_S3="$url"
set +e
"$@"
rc=$?
set -e
exit $rc
