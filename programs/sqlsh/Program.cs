// sqlsh, the SQL shell: starts SQL2DB.Shell.SQLShellProgram (which reports errors in its log, not in the exit code).
SQL2DB.Shell.SQLShellProgram.Main(args);
return 0;
