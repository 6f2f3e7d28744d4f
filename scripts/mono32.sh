#!/usr/bin/env bash
# Installs a 32-bit Mono runtime (Debian's i386 packages, or armhf on aarch64) into .mono32/
# beside the repo. Safe to run again.
# Prints nothing on success; exits 3 with a plain message where a 32-bit Mono cannot run here.
set -eu
root=$(cd "$(dirname "$0")/.." && pwd)
dir="$root/.mono32"
case "$(dpkg --print-architecture)" in
  amd64) arch=i386 ;;
  arm64) arch=armhf ;;
  *) echo "mono32: no 32-bit Mono for this machine's architecture; the tests cannot run here"; exit 3 ;;
esac
if [ ! -x "$dir/usr/bin/mono-sgen" ]; then
  export DEBIAN_FRONTEND=noninteractive
  dpkg --add-architecture "$arch"
  apt-get update -qq
  apt-get install -y -qq --no-install-recommends mono-devel libmono-microsoft-visualc10.0-cil \
    "libc6:$arch" "libgssapi-krb5-2:$arch" "zlib1g:$arch" >/dev/null
  tmp=$(mktemp -d)
  (cd "$tmp" && apt-get download -qq "mono-runtime-sgen:$arch" "mono-runtime-common:$arch")
  rm -rf "$dir.new" && mkdir -p "$dir.new"
  for deb in "$tmp"/*.deb; do dpkg -x "$deb" "$dir.new"; done
  sed -i "s#\$mono_libdir#$dir/usr/lib#g" "$dir.new/etc/mono/config"
  rm -rf "$tmp" "$dir" && mv "$dir.new" "$dir"
fi
if ! MONO_CONFIG="$dir/etc/mono/config" "$dir/usr/bin/mono-sgen" --version >/dev/null 2>&1; then
  echo "mono32: the $arch Mono binary cannot execute on this machine; the tests cannot run here"
  exit 3
fi
