/*
 * Mounts a collection into the workspace at a mount path or, when no operands are given, mounts
 * the workspace inventory itself. Parse turns switches into flags and uses a small latch to take
 * the value token after -r or -f. ExecuteAsync fills whichever of the collection URI and the mount
 * path is missing by querying the mount-manager's records. ExecuteMountCollection then checks the
 * URI and the repositories, copies the flags into CollectionMountParameters and calls the
 * collection service's Mount. The lookups return null when no mounted inventory or mount-manager
 * is present, and the later steps deal with that null.
 */
using DORLERIA.Shell.Attributes;
using Common;
using System.Security.Cryptography;
using DORLERIA.Shell.Abstract;
using DORLERIA.Collections.Data;
using DORLERIA.FileSystems;
using DORLERIA.Repositories;
using DORLERIA.Interfaces;
using DORLERIA.Collections;

namespace DORLERIA.Shell.Model;

[CommandName("collection-mount","mount")]
public class CollectionMountInstruction
   : InstructionModelAsync
{   public String? CollectionURI
    {   get; set;
    }

    public Boolean CreateIf
    {   get; set;
    }

    public Boolean DisableAggregation
    {   get; set;
    }

    public Boolean IsDefaultApplication
    {   get; set;
    }

    public Boolean IsDefaultDocument
    {   get; set;
    }

    public Boolean IsHidden
    {   get; set;
    }

    public Boolean IsPersistent
    {   get; set;
    }

    public Boolean IsReadOnly
    {   get; set;
    }

    public Boolean IsBareMount
    {   get; set;
    }

    public String? MountPath
    {   get; set;
    }

    public List<IRepositoryLocator> Repositories { get; }

    public String? UserName
    {   get;
    }

    public CollectionMountInstruction()
    {   this.Repositories = new ();
    }

    /// The ^MOUNT^ command mounts the named collections into the workspace under the specified mount-points.
    /// If no collection-uri can be determined for a mount then a random collection uri will be generated.

    public static CollectionMountInstruction Parse(IEnumerable<String> tokens)
    {   var latch = 0;                 // for the next argument.
        var result = new CollectionMountInstruction();
        foreach (var t in tokens)
        {   switch (latch)
            {   case 0:
                {   switch (t)
                    {   case "-r": latch = 1; break;
                        case "-f": latch = 2; break;
                        case "-h": result.IsHidden = true; break;
                        case "-d": result.IsDefaultDocument = true; break;
                        case "-a": result.IsDefaultApplication = true; break;
                        case "-p": result.IsPersistent = true; break;
                        case "-c": result.CreateIf = true; break;
                        case "-w-": result.IsReadOnly = true; break;
                        case "-b": result.IsBareMount = true; break;
                        // '-a' and '-a-' are distinct switches: the first sets
                        // IsDefaultApplication, the second disables aggregation.
                        case "-a-"or "--no-aggregation": result.DisableAggregation = true; break;
                        default:
                            if (t.StartsWith("-")) throw new ArgumentException($"E4337-23: mount switch {t.Quote()} was not accepted.");
                            // A second bare token throws instead of replacing the first URI.
                            if (result.CollectionURI is not null) throw new ArgumentException($"E4377-26: collection-uri can be specified only once.");
                            result.CollectionURI = t;
                            break;
                    }
                    break;
                }
                case 1:
                {   result.Repositories.Add(RepositoryManager.Lookup(t));
                    latch = 0;
                    break;
                }
                case 2:
                {   result.MountPath = t;
                    latch = 0;
                    break;
                }
            }
        }
        return result;
    }

    /// The method checks what operands have been supplied.
    ///
    /// 1. If the mount-path and the collection-uri are not assigned then executes the mount-inventory command.
    /// 2. If the collection-uri is not assigned and the mount-path is assigned, then reads the mount-manager to obtain 
    ///    the collection-uri from which the mount-path was derived.
    /// 3. If the collection-uri is assigned the and the mount-path is not assigned, then reads the mount-manager to obtain
    ///    the mount-path assigned to the collection-uri, in the given workspace.
    /// 4. If the mount-path and the collection-are assigned, the method executes the mount-collection command.

    public override async Task ExecuteAsync(IInstructionContext ic)
    {   if (this.CollectionURI is null && this.MountPath is null)
        {   await this.ExecuteMountInventory(ic);
        }
        else
        {   if (this.CollectionURI is null && this.MountPath is not null) this.CollectionURI = await this.TryLookupCollectionURIFromMM(ic, this.MountPath);
            if (this.CollectionURI is not null && this.MountPath is null) this.MountPath = await this.TryLookupMountPathFromMM(ic, this.CollectionURI);
            await this.ExecuteMountCollection(ic);
        }
    }

    private async Task ExecuteMountInventory(IInstructionContext ic)
    {   if (ic.Collections is DORLERIAWorkspace workspace)
        {   if (! workspace.IsInventoryAvailable)
            {   this.Trace(this.Verbose, $"M4377-26: mount workspace ...");
                await workspace.Mount();
            }
        }
        else
        {   throw new ApplicationException($"E4520-01: workspace unavailable.");
        }
    }

    private async Task ExecuteMountCollection(IInstructionContext ic)
    {   if (this.MountPath is null) throw new ArgumentException($"E4943-04: mount-path required.");

        // A missing or blank URI is replaced with a random one, and that value is kept in the
        // property passed to Mount below.
        this.CollectionURI = this.CheckCollectionURI(this.CollectionURI);
        var colluri = new Uri(this.CollectionURI);
        var repos = ic.GetRepositories(this.Repositories, false, true);

        // A repository is demanded only when none resolved and the URI scheme needs one, as
        // decided by IsRepositoryRequired.
        if (repos.Any() == false && this.IsRepositoryRequired(colluri))
        {   throw new ApplicationException($"E4520-03: repository required for mounting collection {this.CollectionURI.Quote()}.");
        }

        var parameters = new CollectionMountParameters();

        parameters.Repositories = repos.Select(r => r.Location).ToList();
        parameters.IsDefaultApplication = this.IsDefaultApplication;
        parameters.IsDefaultDocument = this.IsDefaultDocument;
        parameters.IsPersistent = this.IsPersistent;
        parameters.IsReadOnly = this.IsReadOnly;
        parameters.IsHidden = this.IsHidden;
        parameters.MountPath = this.MountPath;
        parameters.CreateIf = this.CreateIf;
        parameters.DisableAggregation = this.DisableAggregation;

        // The connection string is copied only from a DORLERIAWorkspace; other collection services
        // get none.
        if (ic.Collections is DORLERIAWorkspace workspace)
        {   parameters.ConnectionString = workspace.DefaultConnectionString;
        }
        
        this.Trace(this.Verbose, $"M4329-13: collection {this.CollectionURI.Quote()} mounting ...", parameters.ToDebugString());

        var entry = await ic.Collections.Mount(this.CollectionURI, parameters);

        var fs = entry.FS;

        this.Trace
        ( this.Verbose
        , $"M4329-13: mount {entry.PresentationPath.ToRootedPath().Quote()}"
        , this.CollectionURI, (fs?.ToString(), entry.IsHidden, entry.IsPersistent).ToDebugString()
        );
    }

    /// <summary>
    /// Returns null unless the collections are a workspace whose inventory is already available and
    /// which offers the mount-manager service, so lookups on an unmounted workspace find nothing
    /// without an error.
    /// </summary>
    private IMountManager? TryGetMountManager(IInstructionContext ic)
    {   if (ic.Collections is DORLERIAWorkspace workspace && workspace.IsInventoryAvailable)
        {   if (workspace.TryGetService(out IMountManager? manager))
            {   return manager!;
            }
        }

        return default(IMountManager?);
    }

    private async Task<String?> TryLookupCollectionURIFromMM(IInstructionContext ic, String mountpath)
    {   var result = default(String?);

        var query = new MountTableQuery { MountPath = mountpath };
        var record = await this.TryLookupMountTableRecord(ic, query);

        if (record is not null) result = record.CollectionURI;
        return result;
    }

    private async Task<MountTableRecord?> TryLookupMountTableRecord(IInstructionContext ic, MountTableQuery query)
    {   var result = default(MountTableRecord?);
        var manager = this.TryGetMountManager(ic);

        if (manager is not null)
        {   var set = await manager.ReadMountRecords(query);
            // Several matches produce a warning and the first record is used; no match gives null.
            if (set.Length > 0)
            {   if (set.Length > 1) this.Warning(true, $"W4940-06: multiple mount records found for query:", query.ToDebugString()); 
                result = set.First();
            }
        }

        return result;
    }

    private async Task<String?> TryLookupMountPathFromMM(IInstructionContext ic, String colluri)
    {   var result = default(String?);

        var query = new MountTableQuery { CollectionURI = colluri };
        var record = await this.TryLookupMountTableRecord(ic, query);

        if (record is not null) result = record.MountPath;
        return result;
    }

    private String CheckCollectionURI(String? argument)
    {   var result = default(String);

        if (String.IsNullOrWhiteSpace(argument))
        {   var bytes = new Byte[20];
            RandomNumberGenerator.Create().GetBytes(bytes);
            result = "quasadex:collection:" + bytes.ToBase32();
        }
        else
        {   result = argument;
        }

        return result;
    }

    private Boolean IsRepositoryRequired(Uri colluri)
    {   var result = default(Boolean);

        // Uri.Scheme is lower-case, so an upper-case scheme in the input matches too. The listed
        // schemes never need a repository; any other scheme needs one unless -b asked for a bare
        // mount.
        switch (colluri.Scheme)
        {   case "file" or "http" or "https" or "res4476" or "resource" or "project":
                result = false; 
                break;

            default:
                result = this.IsBareMount == false;
                break;
        }

        return result;
    }
}
