# Stand-in for the start-up licence/trial check (run by the powershell.exe stand-in with bash).
# There is no licence server here, so the check always refuses: it gives its reason on standard
# error, which TimerBackend logs, and a non-zero exit code, which desktop mode returns.
# No key, setting, argument or date lets it pass.
echo "licence check stand-in: no licence or trial can be verified on this machine; start refused" >&2
exit 3
