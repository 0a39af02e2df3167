// aonsh, the repository shell: starts DORLERIA.Shell.DORLERIAShellProgram.
return DORLERIA.Shell.DORLERIAShellProgram.Main(args);
