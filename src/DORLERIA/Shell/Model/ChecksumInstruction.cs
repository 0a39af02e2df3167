/*
 * Computes a SHA-256 checksum for a file or a directory tree named by a path argument, and prints
 * it either in full or as a compact digest. Parse builds the instruction from command tokens, and
 * ExecuteAsync picks the file or directory route by the item's kind. For a directory,
 * AccumulateCheckData walks the change tree into a UTF-8 text listing, and the hash of that text
 * becomes the digest. When content checking is on, the walk also queues each stream content it
 * meets. ExecuteAsync drains that queue afterwards, re-hashing each stream through ChecksumStream
 * and comparing the result with its stored digest, so the queue is state that one phase fills and
 * the next empties.
 */
using System.Text;
using DORLERIA.Changes;
using DORLERIA.Shell.Data;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using Common;
using Common.Collections;
using DORLERIA.FileSystems;
using DORLERIA.Extensions;
using DORLERIA.Streams.IO.Contexts;
using Security.Streams;
using static DORLERIA.Shell.Data.ChecksumFormat;

namespace DORLERIA.Shell.Model;

[CommandName("checksum")]
public class ChecksumInstruction
   : InstructionModelAsync
{   public PathSpecModel Path
    {   get; set;
    }

    public Boolean IncludeDeleted
    {   get; set;
    }

    public ChecksumFormat Format
    {   get; set;
    }

    /// <summary>
    /// Filled only while a directory is walked with ValidateContent set, and emptied by
    /// ExecuteAsync after the directory digest is made; a single file never adds to it.
    /// </summary>
    private Queue<IStreamContent> ContentQueue { get; } = new ();

    /// <summary>
    /// The locations of these repositories are attached to the directory snapshot; Parse adds
    /// nothing here.
    /// </summary>
    public OrderedSet<IRepositoryLocator> Repositories { get; } = new ();

    /// <summary>
    /// Set only at the end of a successful ExecuteAsync, so a throw before that leaves the earlier
    /// value in place.
    /// </summary>
    public ChecksumResult Result
    {   get; private set;
    }

    public Boolean ValidateContent
    {   get; set;
    }

    public ChecksumInstruction()
    {}

    public static ChecksumInstruction Parse(IEnumerable<String> tokens)
    {   var latch = false;
        var inst = new ChecksumInstruction();

        foreach (var t in tokens)
        {   if (t.StartsWith("-"))
            {   switch (t)
                {   case "-l": 
                        latch = true; 
                        continue;
                    
                    case "-c":
                        inst.Format = Compact; 
                        continue;
                    
                    case "-cc"or"--check-content":
                        inst.ValidateContent = true;
                        continue;

                    default:
                        throw new ArgumentException($"E4522-02: option {t.Quote()} was not supported.");
                }
            }
            else
            {   if (inst.Path is null)
                {   inst.Path = new PathSpecModel(t, latch);
                    latch = false;
                }
            }
        }

        return inst;
    }

    public override async Task ExecuteAsync(IInstructionContext ic)
    {   var streamschecked = 0;

        if (this.Path is null)
        {   throw new ArgumentException($"E4938-19: path specification required.");
        }

        var projector = ic.GetProjector(this.Path.IsLocal);
        var rpath = this.Path.PathString;

        // A missing item gives null stats, which maps to the delete kind and so falls to the
        // not-found branch below.
        var kind = projector.Stats(rpath)?.Kind ?? Template.delete;

        ChecksumResult result;

        switch (kind)
        {   case Template.file:
                result = this.ChecksumFile(projector, rpath);
                break;
            
            case Template.root or Template.directory:
                result = this.ChecksumDirectory(projector, rpath);
                break;

            default:
                throw new FileNotFoundException("E4520-23: file not found.");
        }

        // Runs after the digest, so the queue already holds every content found in the walk; a
        // mismatch throws here, before anything is printed or Result is set.
        while (0 < this.ContentQueue.Count)
        {   await this.ChecksumContent(this.ContentQueue.Dequeue());
            streamschecked++;
        }

        if (0 < streamschecked && ! ic.IsSilent) 
        {   ic.Print($"D5053-08: checked {streamschecked} stream(s).");
        }

        if (ic.IsSilent == false)
        {   if (this.Format != Compact)
            {   ic.Print($"D5155-11: checksum result:\n{result.ToDebugString()}");
            }
            else
            {   ic.Print(result.Digest.To20String());
            }
        }

        result.WasContentChecked = this.ValidateContent;
        this.Result = result;
    }

    private ChecksumResult ChecksumFile(IFileSystemProjector fs, String rpath)
    {   using var stream = fs.OpenFile(rpath, FileMode.Open, FileAccess.Read);
        return this.ChecksumStream(stream);
    }

    private ChecksumResult ChecksumStream(Stream argument)
    {   var result = new ChecksumResult();

        using var digest = new SHA256DigestWriteStream();
        // Copies from the stream's current position, while NumberOfBytes below takes the whole
        // Length, so the stream must support Length.
        argument.CopyTo(digest);

        result.Format = "SHA-256";
        result.Digest = digest.GetDigest();
        result.NumberOfBytes = argument.Length;
        result.NumberOfFiles = 1;

        return result;
    }

    private ChecksumResult ChecksumDirectory(IFileSystemProjector fs, String rpath)
    {   var result = new ChecksumResult();

        var cs = fs.IO.GetSnapshot(rpath)
                  .WithRepositories(this.Repositories.Select(r => r.Location));
        Trace(this.Verbose, $"R5156-02: checksum directory change-set:", cs.ToDebugString());

        using var stream = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the writer is disposed; Flush pushes the
        // buffered text into it before the rewind to position 0 for hashing.
        using (var text = new StreamWriter(stream, Encoding.UTF8, bufferSize: 65536, leaveOpen: true))
        {   this.AccumulateCheckData(result, text, cs);
            text.Flush();
            stream.Position = 0;
            result.Format = "SHA-256(U4314-03)";
            result.Digest = stream.ToSHA256();

            if (this.Verbose)
            {   Common.Log.CreateDebug()
                           .WithHeader($"M4314-05: checksum directory text-stream:")
                           .WithData(Encoding.UTF8.GetString(stream.ToArray())).Submit();
            }
        }

        return result;
    }

    /// <summary>
    /// Writes one line for each Change, holding its kind and name plus the Base32 stored digest for
    /// stream content, then wraps the children in brace lines. For example, a directory holding one
    /// file gives four lines: the directory line, '{', the file line with its digest, and '}'. A
    /// container that is not a Change writes no line of its own, and one without children writes no
    /// braces.
    /// </summary>
    private void AccumulateCheckData(ChecksumResult result, StreamWriter writer, IChangeContainer container)
    {   if (container is Change change)
        {   switch (change.Kind)
            {   case Template.file: result.NumberOfFiles++; break;
                case Template.directory: result.NumberOfDirectories++; break;
            }

            var buffer = $"{change.Kind} {change.Name}";
            if (change.Content is IStreamContent content)
            {   if (content.OriginalDigest is null)
                {   content.CalculateDigest();
                    if (content.OriginalDigest is null) throw new ArgumentException($"E2135-14: encountered stream with no digest, element {change.Name.Quote()}.");
                }
                buffer += $" {content.OriginalDigest.ToBase32()}";
                // Byte totals count only contents that report a size.
                if (content.FileSize.HasValue) result.NumberOfBytes += content.FileSize.Value;
                if (this.ValidateContent) this.ContentQueue.Enqueue(content);
            }

            writer.Write(buffer);
            writer.Write("\n");
        }

        var subcontainers = container.Elements;
        // Deleted elements are dropped, together with everything below them, unless IncludeDeleted
        // is set.
        if (this.IncludeDeleted == false) subcontainers = subcontainers.Where(i => i.Kind != Template.delete);
        if (subcontainers.Any())
        {   writer.Write("{\n"); 
            foreach (var i in subcontainers) this.AccumulateCheckData(result, writer, i);
            writer.Write("}\n"); 
        }
    }

    /// <summary>
    /// The work runs synchronously and is wrapped in a completed task, so awaiting it never yields.
    /// A content whose digest differs from the stored one throws.
    /// </summary>
    private Task<ChecksumResult> ChecksumContent(IStreamContent content)
    {   using var readopts = new RepositoryReadContext();
        readopts.WithRepositories(this.Repositories);

        using var stream = content.GetContent();
        var result = this.ChecksumStream(stream);
        // Compares the recomputed digest with the stored OriginalDigest of the same content.
        if (! new ByteArrayComparer().Equals(result.Digest, content.OriginalDigest))
        {   throw new InvalidDataException($"E5053-09: stream {content.OriginalDigest.ToBase32()} content digest mismatch.");
        }
        return Task.FromResult(result);
    }
}
