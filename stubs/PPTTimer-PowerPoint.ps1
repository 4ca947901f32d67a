# Placeholder for the PowerPoint/WPS helper script loaded by the Windows overlay.
# Nothing on this machine runs it; the slide-show bridge stand-in does the work instead.
echo "PowerPoint helper placeholder: not available here" >&2
exit 1
