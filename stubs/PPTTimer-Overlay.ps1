# Placeholder for the desktop floating-window overlay (a Windows PowerShell/WPF script).
# It is started only after the licence check passes, which the stand-in never lets happen.
echo "overlay placeholder: the Windows overlay is not available here" >&2
exit 1
