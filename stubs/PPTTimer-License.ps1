# Placeholder for the licence helper script used by the Windows start-up check.
# Nothing on this machine runs it; desktop mode only requires that it exists.
echo "licence helper placeholder: not available here" >&2
exit 1
