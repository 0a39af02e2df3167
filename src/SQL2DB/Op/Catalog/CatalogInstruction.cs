/*
 * Covers the instructions for mounting, opening, unmounting and closing database catalogs. The
 * static Create helpers return ready-made sequences: LoadString instructions take the string
 * arguments in reverse parameter order, and the catalog instruction itself comes last.
 * CatalogInstructionWithName emits a single flag telling whether the target is identified by name.
 */
using SQL2DB.CodeGeneration;
using SQL2DB.LogicalSchema;
using SQL2DB.Interfaces;
using System;
using SQL2DB.PhysicalSchema;
using SQL2DB.Factory;
using SQL2DB.QueryPlanning;
using SQL2DB.Op.Load;

namespace SQL2DB.Op.Catalog
{
    public abstract class CatalogInstruction : Instruction
    {
        protected CatalogInstruction() : base()
        {
        }
    }

    public abstract class CatalogInstructionWithName : CatalogInstruction
    {
        public bool ByName { get; }

        public CatalogInstructionWithName(bool byname) : base()
        {
            ByName = byname;
        }

        public override void Emit(IInstructionWriter writer)
        {
            // The flags byte is 1 when addressing by name and 0 otherwise.
            writer.WriteFlags((byte)(this.ByName ? 1 : 0));
        }
    }

    [Opcode(OpcodeClass.Single, false)]
    public class CatalogClose : CatalogInstruction
    {
        public CatalogClose() : base()
        {
        }
    }
    [Opcode(OpcodeClass.Single, false)]
    public class CatalogMount : CatalogInstruction
    {
        /// <summary>
        /// The balance of -3 equals the three strings that Create loads ahead of this instruction.
        /// </summary>
        public override int Balance => -3;

        /// <summary>
        /// create an instruction array to mount a database
        /// </summary>
        /// <param name="directory"></param>
        /// <returns></returns>
        public static Instruction[] Create(string directory, string name, string schemadll = null) {
            // A null schema DLL name becomes "default"; an empty string is passed through as is.
            schemadll = schemadll ?? "default";
            // Loads go schemadll, name, directory, so directory is pushed last. For example,
            // Create("d", "db") loads "default", "db", "d" and then mounts.
            return new Instruction[] {
                new LoadString(schemadll),
                new LoadString(name),
                new LoadString(directory),
                new CatalogMount()
            };
        }

        public CatalogMount() : base()
        {
        }
    }

    [Opcode(OpcodeClass.Single, false)]
    public class CatalogOpen : CatalogInstructionWithName
    {
        /// <summary>
        /// The balance of -2 matches the two strings, dbname then directory, that Create loads
        /// before it.
        /// </summary>
        public override int Balance => -2;

        public CatalogOpen(bool byname) : base(byname)
        {
        }

        /// <summary>
        /// create an instruction array to open a database a system level
        /// </summary>
        /// <param name="directory"></param>
        /// <param name="dbname"></param>
        /// <returns></returns>
        public static Instruction[] Create(string directory, string dbname) {
            // Same reverse order as CatalogMount.Create, with the by-name flag set to true.
            return new Instruction[] {
                new LoadString(dbname),
                new LoadString(directory),
                new CatalogOpen(true)
            };
        }

    }

    [Opcode(OpcodeClass.Single, false)]
    public class CatalogUnMount : CatalogInstructionWithName
    {
        public CatalogUnMountOption Option { get; }

        /// <summary>
        /// ByName is true only for CatalogUnMountOption.ByName and false for every other option.
        /// </summary>
        public CatalogUnMount(CatalogUnMountOption option) : base(option == CatalogUnMountOption.ByName)
        {
            Option = option;
        }

        public override void Emit(IInstructionWriter writer)
        {
            // Replaces the base 0/1 flag with the whole option value, so other options reach the
            // flags byte unchanged.
            writer.WriteFlags((byte)this.Option);
        }

        public static Instruction[] Create(string directory, string dbname) {
            return new Instruction[] {
                new LoadString(dbname),
                new LoadString(directory),
                new CatalogUnMount(CatalogUnMountOption.ByName)
            };
        }
    }

}
