#!/usr/bin/env bash
# Builds ExecuteCSharp, runs it under mono on data files written here and checks the result files.
set -u
cd "$(dirname "$0")/.."
dotnet build src/ExecuteCSharp/ExecuteCSharp -nologo -v q || exit 1
exe=src/ExecuteCSharp/ExecuteCSharp/bin/Debug/net48/ExecuteCSharp.exe
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
passed=0
failed=0

# enc VALUE: the value URL-encoded, as the data file holds it
enc() { python3 -c 'import sys, urllib.parse; print(urllib.parse.quote_plus(sys.argv[1]), end="")' "$1"; }
# dec FILE KEY: the decoded value of KEY in a result file
dec() { python3 -c 'import sys, urllib.parse; print(dict(urllib.parse.parse_qsl(open(sys.argv[1]).read())).get(sys.argv[2], ""), end="")' "$1" "$2"; }
# run OPTION DATA: writes DATA to a data file, runs the program, leaves its result in $tmp/result.txt
run() { rm -f "$tmp/result.txt"; printf '%s' "$2" > "$tmp/data.txt"; mono "$exe" "$1" "$tmp/data.txt" "$tmp/result.txt" > "$tmp/out.txt"; }
check() {
    if [ "$2" = "$3" ]; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL $1: expected [$3], got [$2]"; fi
}

run -c "methodbody=$(enc 'dictOut["x"] = "1";')"
check "verify, compiles" "$(cat "$tmp/result.txt")" "result=success"

run -c "methodbody=$(enc 'int x = y;
z = 1;')"
check "verify, two errors: result" "$(dec "$tmp/result.txt" result)" "error"
check "verify, two errors: errors" "$(dec "$tmp/result.txt" errors)" "Error CS0103 on line 12: The name \`y' does not exist in the current context
Error CS0103 on line 13: The name \`z' does not exist in the current context"

run -r "methodbody=$(enc 'dictOut["sum"] = Add(dictIn["a"], dictIn["b"]).ToString();
dictOut["greeting"] = "hello " + dictIn["name"];')&classmethods=$(enc 'int Add(string a, string b) { return int.Parse(a) + int.Parse(b); }')&a=2&b=40&name=$(enc 'A & B')"
check "compile and run" "$(dec "$tmp/result.txt" result)|$(dec "$tmp/result.txt" sum)|$(dec "$tmp/result.txt" greeting)" "success|42|hello A & B"

run -r "methodbody=$(enc 'XmlDocument doc = new XmlDocument();
doc.LoadXml("<r><i>3</i><i>4</i></r>");
dictOut["total"] = doc.SelectNodes("//i").Cast<XmlNode>().Sum(n => int.Parse(n.InnerText)).ToString();')&namespaces=$(enc 'using System.Linq;
using System.Xml;
')&referencedassemblies=$(enc 'System.Core.dll
System.Xml.dll')"
check "namespaces and referenced assemblies" "$(dec "$tmp/result.txt" result)|$(dec "$tmp/result.txt" total)" "success|7"

run -r "methodbody=$(enc 'throw new InvalidOperationException("boom");')"
check "a methodbody that throws" "$(dec "$tmp/result.txt" result)|$(dec "$tmp/result.txt" errors)" "error|boom"

run -r "methodbody=$(enc 'int x = y;')"
check "run, a methodbody that does not compile" "$(dec "$tmp/result.txt" result)" "error"

usage=0
mono "$exe" -c "$tmp/data.txt" > "$tmp/out.txt"; grep -q '^usage:' "$tmp/out.txt" && usage=$((usage + 1))
run -x "methodbody=$(enc 'int x = 1;')"; grep -q '^usage:' "$tmp/out.txt" && [ ! -e "$tmp/result.txt" ] && usage=$((usage + 1))
run -r "a=1"; grep -q '^usage:' "$tmp/out.txt" && [ ! -e "$tmp/result.txt" ] && usage=$((usage + 1))
check "usage on too few arguments, an unknown option and no methodbody" "$usage" "3"

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
