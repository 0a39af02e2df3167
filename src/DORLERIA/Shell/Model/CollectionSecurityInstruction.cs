/*
 * Shows and adjusts the security of one collection and of its sharing group. ExecuteAsync requires
 * a path, then prints the collection's protection key, algorithm and participants. Next it reads
 * the group status, and with "-c" it creates a group owned by the current user if no quorum
 * exists. When participants were given with "-p", or "-p-" forces it, it applies a group made of
 * the actor as owner plus those participants. Finally it prints the group's certificates.
 */
using DORLERIA.Collections;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using DORLERIA.Security.Groups;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using Common;
using global::Security.Context;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DORLERIA.Shell.Model
{
    [CommandName("collection-security", "colsec")]
    public class CollectionSecurityInstruction : InstructionModelAsync
    {
        public bool CreateIf { get; set; }
        public bool ForceApply { get; set; }
        public PathSpecModel Path { get; set; }

        public List<SharingParticipant> Participants { get; }

        /// <summary>
        /// State 1 reads options and the path. "-p" switches to state 2, where the next token is
        /// taken as a participant with the Contributor role and parsing returns to state 1. A
        /// trailing "-p" therefore adds no one.
        /// </summary>
        public static CollectionSecurityInstruction Parse(IEnumerable<string> tokens)
        {
            int state = 1;
            var result = new CollectionSecurityInstruction();

            foreach(var token in tokens)
            {
                if (1 == state)
                {
                    if (token.StartsWith("-"))
                    {
                        switch (token)
                        {
                            case "-p":
                                state = 2;
                                break;

                            case "-p-":
                                result.ForceApply = true;
                                break;

                            case "-c":
                                result.CreateIf = true;
                                break;

                            case "-v":
                                result.Verbose = true;
                                break;

                            default:
                                throw new ArgumentException($"E5145-06: option {token.Quote()} unsupported.");
                        }
                    }
                    else if (result.Path == null)
                    {
                        result.Path = new PathSpecModel(token);
                    }
                    else throw new ArgumentException("E4948-05: path was already specified.");    
                }
                else if (2 == state)
                {
                    result.Participants.Add(new SharingParticipant(token, SharingRole.Contributor));
                    state = 1;
                }
            }

            return result;
        }

        /// <summary>
        /// Participants must exist before Parse adds to it.
        /// </summary>
        public CollectionSecurityInstruction() => Participants = new();

        public async override Task ExecuteAsync(IInstructionContext ic)
        {
            Check(Path != null, $"E5145-07: collection path required.");
            ICollectionManagerEntry entry = ic.Collections.OpenCollection(Path.Segments, false);
            Check(entry != null, $"E5145-09: collection not found.");

            ISecurityContext actor = ic.GetSecurity();
            await InquireCollectionSecurity(ic, entry, actor);
            var group = await InquireGroupSecurity(ic, entry, actor);

            // The applied group always lists the actor as Owner, so an update never drops the
            // caller.
            if (Participants.Any() || ForceApply)
            {
                var update = new SharingGroup()
                    .WithParticipant(actor.UserName, SharingRole.Owner)
                    .WithParticipants(Participants);

                Trace(true, $"M5146-10: apply group security:", update.ToDebugString());

                await group.Mapper.Apply(update);
            }

            PrintGroupStatus(ic, group);
        }

        private void PrintGroupStatus(IInstructionContext ic, GroupStatus group)
        {
            var status = group.Status;
            ic.Print($"D5146-08: group {status.Anchor.To20String()} security available.");

            foreach(var certificate in status.Certificates)
            {
                ic.Print($"D5146-09: {certificate.UserName,-50}|{certificate.PublicationTime.ToString("yyyy-MM-dd HH:mm")}|{certificate.Roles.ToSeparatorList()}");
            }
        }

        private async Task<GroupStatus> InquireGroupSecurity(IInstructionContext ic, ICollectionManagerEntry entry, ISecurityContext actor)
        {
            bool isretry = false;
            var gmap = new DORLERIAGroupSecurityMapper(ic.Collections, entry.CollectionURI, entry.MasterRepository, actor);
            GroupSecurityStatus status;

            // Runs at most twice. If the first status has no quorum and "-c" is set, it applies an
            // owner-only group and retries once. A second miss only prints that the quorum is
            // unavailable.
            while (true) 
            {
                status = await gmap.GetStatus();
                if (status.Quorum != null)
                {
                    Trace(true, $"M5146-02: group quorum available.");
                    break;
                }

                if (isretry || !CreateIf)
                {
                    ic.Print("M5146-04: group quorum NOT available.");
                    break;
                }

                var sg = new SharingGroup();
                sg.WithParticipant(actor.UserName, SharingRole.Owner);

                await gmap.Apply(sg);
                ic.Print("M5146-05: group quorum created.");
                isretry = true;
            }

            return new GroupStatus { Mapper = gmap, Status = status };
        }

        async Task InquireCollectionSecurity(IInstructionContext ic, ICollectionManagerEntry entry, ISecurityContext actor)
        {
            var collpars = new CollectionSecurityParameters { CollectionURI = entry.CollectionURI, Repository = entry.MasterRepository, Actor = actor };
            var collsec = await DORLERIASecurityOperations.AcquireCollectionSecurity(collpars);

            ic.Print($"D5145-10: CPK:             {collsec.CPK.KeyIdentifier.To20String()}");
            ic.Print($"D5145-10: Algorithm:       {collsec.CPK.ProtectionAlgorithm.SQLIDQuote()}");
            ic.Print($"D5145-11: Implementation:  [{collsec}].");

            foreach (var part in collsec.Participants)
            {
                // A "*" marks participants that carry security data, and a blank marks those that
                // do not.
                ic.Print($"D5145-12: {((part.Security == null) ? " " : "*")}|{part.UserName,-40}");
            }
        }

        /// <summary>
        /// Pairs the mapper, needed later to apply updates, with the status that was read.
        /// </summary>
        class GroupStatus
        {
            public GroupSecurityMapper Mapper;
            public GroupSecurityStatus Status;
        }
    }
}
