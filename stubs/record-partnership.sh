#!/bin/sh
# Stand-in for ActiveSync, which is not on this machine: records a partnership as ActiveSync
# does, in the current user's registry as Mono keeps it under $HOME/.mono/registry.
#   record-partnership.sh [-n] PARTNER BRIEFCASE_PATH
# writes the partner's "Briefcase Path" and, unless -n is given, makes PARTNER the "Last Device".
set -e
last=yes
if [ "$1" = "-n" ]; then last=no; shift; fi
[ $# -eq 2 ] || { echo "usage: $0 [-n] PARTNER BRIEFCASE_PATH" >&2; exit 2; }
services="$HOME/.mono/registry/CurrentUser/software/microsoft/windows ce services"
partner=$(printf '%s' "$1" | tr '[:upper:]' '[:lower:]')
mkdir -p "$services/partners/$partner/services/synchronization"
printf '<values><value name="Briefcase Path" type="string">%s</value></values>\n' "$2" \
    > "$services/partners/$partner/services/synchronization/values.xml"
if [ $last = yes ]; then
    printf '<values><value name="Last Device" type="string">%s</value></values>\n' "$1" > "$services/values.xml"
fi
