#!/usr/bin/env bash
# Stand-in for the on-board devices (R1/R5 routers, CPUs and displays) reached by SSH: server.py beside it hands it every
# command it is sent, as $SSH_ORIGINAL_COMMAND. It never runs the command: it adds it to commands.log in the sandbox and
# looks it up in the answer files under answers/ (a line "command: <exact command>" for each command the file answers,
# optional "exit: <status>" and "stderr: <text>" lines, then a line "---", then the standard output to print) and
# prints the recorded answer.
# A leading "cd <dir> && " (the working directory the code asks for) is dropped before the look-up.
# Unknown commands exit with 127 and a message. SCP (scp -t / scp -f) is handed to the real scp, with every path moved
# under the sandbox /tmp/evnolia-device/ (".." refused), so uploads and downloads never leave that folder.
set -u
here=$(cd "$(dirname "$0")" && pwd)
sandbox=/tmp/evnolia-device
cmd=${SSH_ORIGINAL_COMMAND-}

if [ -z "$cmd" ]; then
    echo "device stand-in: no interactive shell; send a command" >&2
    exit 127
fi

# SCP: scp [-flags ...] path, with t (upload) or f (download) among the flags
if [[ $cmd == "scp "* ]]; then
    rest=${cmd#scp }
    flags=()
    while [[ $rest =~ ^(-[A-Za-z]+)\ +(.*)$ ]]; do
        flags+=("${BASH_REMATCH[1]}")
        rest=${BASH_REMATCH[2]}
    done
    path=$rest
    if [[ $path =~ ^\"(.*)\"$ || $path =~ ^\'(.*)\'$ ]]; then
        path=${BASH_REMATCH[1]}
    fi
    mode=
    for flag in "${flags[@]}"; do
        [[ $flag =~ ^-[tfrpdv]+$ ]] || { echo "device stand-in: scp flag $flag refused" >&2; exit 127; }
        [[ $flag == *t* ]] && mode=t
        [[ $flag == *f* ]] && mode=f
    done
    if [ -z "$mode" ] || [ -z "$path" ] || [[ $path == *..* ]] || [[ $path == *\\* ]]; then
        echo "device stand-in: scp request [$cmd] refused" >&2
        exit 127
    fi
    mapped=$sandbox/${path#/}
    if [ "$mode" = t ]; then
        # the target is a directory (-d or an existing one) or the file to write
        case " ${flags[*]} " in
            *d*) mkdir -p "$mapped" ;;
            *) [ -d "$mapped" ] || mkdir -p "$(dirname "$mapped")" ;;
        esac
    fi
    cd "$sandbox" || exit 1
    exec /usr/bin/scp "${flags[@]}" "$mapped"
fi

printf '%s\n' "$cmd" >> "$sandbox/commands.log"
lookup=$cmd
if [[ $lookup =~ ^cd\ (\'[^\']*\'|[^\ ]+)\ \&\&\ (.*)$ ]]; then
    lookup=${BASH_REMATCH[2]}
fi

for file in "$here"/answers/*.answer; do
    [ -f "$file" ] || continue
    sed '/^---$/q' "$file" | grep -qxF -- "command: $lookup" || continue
    status=0
    body=0
    while IFS= read -r line || [ -n "$line" ]; do
        if [ $body = 1 ]; then
            printf '%s\n' "$line"
        elif [ "$line" = "---" ]; then
            body=1
        elif [[ $line == "exit: "* ]]; then
            status=${line#exit: }
        elif [[ $line == "stderr: "* ]]; then
            printf '%s\n' "${line#stderr: }" >&2
        fi
    done < "$file"
    exit "$status"
done

echo "device stand-in: no recorded answer for [$lookup]" >&2
exit 127
