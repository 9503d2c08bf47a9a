#!/bin/sh
# Detects this Linux device and prints its facts (host name, OS and kernel, processors, memory,
# disks) as an ExtractedParamsDS XML document.

param() {
    value=$(printf '%s' "$3" | sed -e 's/&/\&amp;/g' -e 's/</\&lt;/g' -e 's/>/\&gt;/g')
    printf '  <ParamsTable><SectionName>%s</SectionName><ParamName>%s</ParamName><Value>%s</Value></ParamsTable>\n' "$1" "$2" "$value"
}

echo '<?xml version="1.0" standalone="yes"?>'
echo '<ExtractedParamsDS>'
param Network "Computer Name" "$(hostname)"
os="$(uname -s)"
[ -r /etc/os-release ] && os="$(. /etc/os-release && echo "$PRETTY_NAME")"
param OS Name "$os"
param OS Kernel "$(uname -r)"
param OS Architecture "$(uname -m)"
cpu="$(sed -n 's/^model name[[:space:]]*: //p' /proc/cpuinfo | head -n 1)"
param HW "Processor Name" "${cpu:-$(uname -m)}"
param HW "Logical CPU's" "$(grep -c '^processor' /proc/cpuinfo)"
param HW "Total Physical Memory" "$(awk '/^MemTotal:/ { print int($2 / 1024) }' /proc/meminfo)"
drives=""
df -P -k -x tmpfs -x devtmpfs -x overlay 2>/dev/null | awk 'NR > 1 { print $6, $2, $4 }' | {
    while read -r mount size free; do
        param "Partition $mount" Size "$(awk "BEGIN { printf \"%.1f\", $size / 1048576 }")"
        param "Partition $mount" "Free Space" "$(awk "BEGIN { printf \"%.1f\", $free / 1048576 }")"
        drives="$drives$mount;"
    done
    param Disk "Partition Drives" "$drives"
}
echo '</ExtractedParamsDS>'
