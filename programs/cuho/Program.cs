// cuho, the repository host: starts DRATAVEL.DRATAVELHostProgram (internal, reached through InternalsVisibleTo in src/core.csproj).
return DRATAVEL.DRATAVELHostProgram.Main(args);
