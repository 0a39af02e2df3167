/*
 * Works as a composite type set. GetAdditionalTypes returns the set's own type list, and
 * GetTypeSets yields a nested CommonExtensionsTypeSet. GetTypes then passes this instance to
 * CompositeTypeSetHelper.GetAllTypes to produce the full result. The IncludeType attribute on the
 * class names the same type that GetTypeSets yields.
 */
using Common.CodeGeneration;
using Common.Commands;
using Common.Data;
using Common.Logging;
using System;
using System.Collections.Generic;
using System.Configuration;

namespace Common.Configuration
{
    /// <summary>
    /// This is the base type set for all of the types of within the "Common" project.
    /// </summary>
    [IncludeType(typeof(CommonExtensionsTypeSet))]
    public class CommonTypeSet : ICompositeTypeSet
    {
        /// <summary>
        /// The array is not de-duplicated: TraceWriteStream, Tokenization.TokenReader and
        /// Tokenization.TokenWriter each appear twice. Open generics such as
        /// WaitableEventQueue&lt;&gt; and EventStateMachine&lt;,&gt; are listed without type
        /// arguments.
        /// </summary>
        private static readonly Type[] _types =
        {
            typeof(RationalNumber),
            typeof(CommandDictionary),
            typeof(CaptureFollower),
            typeof(PartialTypeResolver),
            typeof(Tokenization.TokenReader),
            typeof(Tokenization.TokenWriter),
            typeof(DateTimeEncoding),
            typeof(Keywords.KeywordExtractor),
            typeof(TraceWriteStream),
            typeof(MultiplexStreamSource),
            typeof(MultiplexStreamSourceAsync),
            typeof(ByteArrayComparer),
            typeof(PathBuilder),
            typeof(DigestFormatter),
            typeof(NameValidation),
            typeof(Log),
            typeof(LogMessageCollection),
            typeof(LogContextFactory),
            typeof(ClassTrace),
            typeof(ConsoleLogFollower),
            typeof(LocalFileLogWriter),
            typeof(ConsoleErrorFollower),
            typeof(LogMessageExtensions),
            typeof(HexDump),
            typeof(HexEncoding),
            typeof(TraceReadStream),
            typeof(TraceWriteStream),
            typeof(TraceLogFollower),
            typeof(ILogForwarder),
            typeof(ObjectFactory),
            typeof(ObjectFactorySetup),
            typeof(ObjectFactoryAttribute),
            typeof(WaitableEvent),
            typeof(WaitableContext),
            typeof(WaitableEventQueue<>),
            typeof(EventStateMachine<,>),
            typeof(TypeCollection),
            typeof(SerializationTypeCollection),
            typeof(Tokenization.TokenReader),
            typeof(Tokenization.TokenWriter),
            typeof(SyntaxTokenizerAttribute),
            typeof(Tokenization.RuleSets.DefaultRuleSetWithXml),
            typeof(Tokenization.RuleSets.CFSLRuleSet),
            typeof(TimerScheduler),
            typeof(CommandBuffer),
            typeof(VersatileCommandLineParser),
            typeof(WildcardFactory),
            typeof(ProcessRunner),
            typeof(DisposalContext),
            typeof(PersistedEnumValuesAttribute),
            typeof(StyleAttribute),
            typeof(HtmlConverterBindingAttribute),
            typeof(UriConverter),
            typeof(ServiceContainer),
            typeof(ICookieContainerFactory),
            typeof(RedirectingProcessRunner),
            typeof(SyntaxSpecificationAttribute),
            typeof(SyntaxParsingOptionsAttribute),
            typeof(OperatingSystemDetector),
            typeof(Predicate),
            typeof(PredicateFactory),
            typeof(SigmoidTimer),
            typeof(Keywords.KeywordUtilities),
            typeof(Keywords.KeywordStatistics),
            typeof(InformationSchema.DocumentMetaData),
            typeof(CopyStreamAsync),
            typeof(ServiceQualityMonitor),
            typeof(PartialReadStream),
            typeof(Tokens.TokenKindFactory),
            typeof(CommandTokenizer),
            typeof(TypeSetSerializationAttribute),
            typeof(AsyncLock)
        };

        /// <inheritdoc/>
        public IEnumerable<Type> GetAdditionalTypes()
        {
            // Returns only this set's own array, shared across calls, without the types of the
            // nested set.
            return _types;
        }

        /// <inheritdoc/>
        public IEnumerable<Type> GetTypes()
        {
            // Building the combined list is left to CompositeTypeSetHelper, which receives this
            // instance and can therefore reach both GetAdditionalTypes and GetTypeSets through
            // ICompositeTypeSet.
            return CompositeTypeSetHelper.GetAllTypes(this);
        }

        /// <inheritdoc/>
        public IEnumerable<ITypeSet> GetTypeSets()
        {
            // This is an iterator, so it runs only when the sequence is enumerated, and each
            // enumeration creates a fresh CommonExtensionsTypeSet.
            yield return new CommonExtensionsTypeSet();
        }
    }
}
