# Stand-in for PowerPoint/WPS behind the slide-show bridge (run by the powershell.exe stand-in with bash).
# Protocol of TimerBackend's QueryPowerPointBridge: one JSON request a line on standard input
# ({"action":..,"page":..,"filePath":base64 of the UTF-8 path,"player":..}), one JSON reply a line on
# standard output. It keeps the show between requests; a .pptx/.ppsx counts its ppt/slides/slideN.xml.
presenting=false slide=0 slides=0 title="" file=""

field() { sed -n 's/.*"'"$1"'":"\{0,1\}\([^",}]*\).*/\1/p' <<< "$2"; }
quote() { local s=${1//\\/\\\\}; s=${s//\"/\\\"}; printf '"%s"' "$s"; }
reply() {
    printf '{"available":true,"presenting":%s,"slide":%d,"slides":%d,"title":%s' "$presenting" "$slide" "$slides" "$(quote "$title")"
    [ -n "$1" ] && printf ',"message":%s' "$(quote "$1")"
    printf '}\n'
}
count_slides() { unzip -Z1 "$1" 2>/dev/null | grep -c '^ppt/slides/slide[0-9]*\.xml$'; }
show() { presenting=true; slide=$1; }

while IFS= read -r line; do
    action=$(field action "$line")
    page=$(field page "$line")
    message=""
    case "$action" in
        status|black|white) ;;
        present-file)
            path=$(field filePath "$line" | base64 -d 2>/dev/null)
            n=0; [ -f "$path" ] && n=$(count_slides "$path")
            if [ "$n" -gt 0 ]; then file=$path title=${path##*/} slides=$n; show 1
            else message="cannot open $path as a presentation"; fi ;;
        present|present-current)
            if [ -z "$file" ]; then message="no presentation is open"
            elif [ "$action" = present ] || [ "$slide" -lt 1 ]; then show 1
            else show "$slide"; fi ;;
        next|previous|goto)
            if [ "$presenting" != true ]; then message="no slide show is running"
            else
                case "$action" in next) page=$((slide + 1)) ;; previous) page=$((slide - 1)) ;; esac
                [ "$page" -lt 1 ] && page=1
                [ "$page" -gt "$slides" ] && page=$slides
                slide=$page
            fi ;;
        end|quit) presenting=false slide=0 ;;
        *) message="unknown action $action" ;;
    esac
    reply "$message"
    [ "$action" = quit ] && exit 0
done
