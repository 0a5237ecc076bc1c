#!/usr/bin/env bash
# Builds the program, then runs it the README way in a fresh copy of the build for each case
# and checks the files it wrote and the lines it printed.
set -u
export LC_ALL=C
cd "$(dirname "$0")/.."
dotnet build src/SkypeChatToTxt.csproj -nologo -v q > /dev/null || { echo "build failed"; exit 1; }
work=$(mktemp -d); trap 'rm -rf "$work"' EXIT
pass=0 fail=0
check() { # what is checked, then a command that succeeds when it holds
  if "${@:2}" > /dev/null; then pass=$((pass + 1)); else fail=$((fail + 1)); echo "FAILED: $1"; fi
}
fresh() { dir=$work/$1; mkdir "$dir"; cp src/bin/Debug/net48/*.* "$dir"; }
run() { # history file, or "" to leave SKYPE_HISTORY unset
  out=$(env -u SKYPE_HISTORY ${1:+"SKYPE_HISTORY=$1"} MONO_IOMAP=all timeout 60 mono "$dir/SkypeChatToTxt.exe" < /dev/null)
}
# The lines the program writes for the message records of a history on standard input.
expected() { awk -F'\t' '$1 == "message" { split($2, d, /[- ]/); printf "%s/%s/%s %s\t%s\t%s\r\n", d[2], d[3], d[1], d[4], $3, $4 }'; }
same() { cmp -s <(printf %s "$1") <(printf %s "$2"); }

# a. The export: a file per chat named by the other members, each message a line, and a new folder each run.
fresh export; run stubs/history.txt
out0=$dir/skype\ chat\ 0
check "a file per chat, named by the other members" same "$(ls "$out0")" "$(printf '%s\n' \
  'chat Bob Keller (bob.k) Carol Diaz (carol.d).txt' 'chat Bob Keller (bob.k).txt' 'chat Dan Ross (dan.r).txt')"
check "every message written in order" same "$(cd "$out0" && cat 'chat Bob Keller (bob.k).txt' \
  'chat Bob Keller (bob.k) Carol Diaz (carol.d).txt' 'chat Dan Ross (dan.r).txt')" "$(expected < stubs/history.txt)"
check "Done printed" grep -qx Done <<< "$out"
run stubs/history.txt
check "a second run writes to skype chat 1 and leaves skype chat 0" diff -r "$out0" "$dir/skype chat 1"

# b. A long chat is flushed in parts, and the remaining counts are printed.
fresh long
{ printf 'user\tme\tMe\nchat\tlong\t\nmember\tyou\tYou\n'
  for i in $(seq 1000 5999); do printf 'message\t2026-01-02 03:04:05\tYou\tmessage %s of the long chat\n' $i; done
} > "$work/long.txt"
run "$work/long.txt"
check "a long chat written once and in order" same "$(cat "$dir/skype chat 0/chat You (you).txt")" "$(expected < "$work/long.txt")"
check "the remaining counts printed" same "$(grep -o '^[0-9]* ' <<< "$out")" "$(printf '4000 \n3000 \n2000 ')"

# c. File names: cut at 100 characters, path separators in names replaced, and chats with the same members share a file.
# d. A chat that fails is reported, and the chats after it are still exported.
fresh names
pair=$(printf 'chat\tfirst\t\nmember\tyou\tYou\nmessage\t2026-01-01 10:00:00\tYou\tfrom the first\nchat\tsecond\t\nmember\tyou\tYou\nmessage\t2026-01-02 10:00:00\tYou\tfrom the second')
{ printf 'user\tme\tMe\nchat\tmany\t\n'
  for i in 11 12 13 14 15; do printf 'member\tmember%s\tMember Number %s\n' $i $i; done
  printf 'message\t2026-01-01 09:00:00\tMe\thello all\nchat\tpaths\t\nmember\teve\tEve/..\\..\\Ash\nchat\tbroken\t\nmember\tyou\tYou\nmember\tyou\tYou\n%s\n' "$pair"
} > "$work/names.txt"
run "$work/names.txt"
check "a long name cut at 100 characters" test -f "$dir/skype chat 0/chat Member Number 11 (member11) Member Number 12 (member12) Member Number 13 (member13) Member Num.txt"
check "a name with path separators kept in the export folder" test -f "$dir/skype chat 0/chat Eve_.._.._Ash (eve).txt"
check "chats with the same members share a file" same "$(cat "$dir/skype chat 0/chat You (you).txt")" "$(expected <<< "$pair")"
check "a failing chat reported" grep -q '^Error ' <<< "$out"

# e. Without the Skype COM object nothing is exported.
fresh missing; run ""
check "a missing Skype reported" grep -q '^Skype COM object not installed: ' <<< "$out"
check "no chat file written without Skype" test -z "$(find "$dir" -name '*.txt')"

echo "$pass passed, $fail failed"
[ "$fail" -eq 0 ]
