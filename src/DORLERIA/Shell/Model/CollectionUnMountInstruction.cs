/*
 * Unmounts each collection path given on the command line, one after another in the given order.
 * Every dash token is rejected, and every other token is added as a path.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;

namespace DORLERIA.Shell.Model
{
    [CommandName("collection-unmount", "unmount")]
    public class CollectionUnMountInstruction : InstructionModelAsync
    {
        public List<PathSpecModel> FileNames { get; }

        public CollectionUnMountInstruction() => FileNames = new List<PathSpecModel>();

        public static CollectionUnMountInstruction Parse(IEnumerable<string> tokens)
        {
            int state = 1;
            var result = new CollectionUnMountInstruction();

            foreach(var token in tokens)
            {
                if (1 == state)
                {
                    if (token.StartsWith("-"))
                         throw new ArgumentException($"E4337-23: mount switch {token.Quote()} was not accepted.");

                    else result.FileNames.Add(new PathSpecModel(token));
                }
            }

            return result;
        }

        public async override Task ExecuteAsync(IInstructionContext ic)
        {
            // Each unmount is awaited before the next starts. An empty list does nothing.
            foreach (var path in FileNames) 
                await ic.Collections.UnMount(PathBuilder.Parse(path.PathString));
        }
    }
}
