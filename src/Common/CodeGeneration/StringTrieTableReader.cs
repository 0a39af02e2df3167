namespace Common.CodeGeneration
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// A class for reading the <see cref="Common.CodeGeneration.StringTrieTableWriter"/>
    /// object tables.
    /// </summary>
    public class StringTrieTableReader
    {
        /// <summary>
        /// Gets the number of states.
        /// </summary>
        /// <value>The number of states.</value>
        public int NumberOfStates { get; }
        /// <summary>
        /// Gets the initial state.
        /// </summary>
        /// <value>The initial state.</value>
        public int InitialState { get; }
        /// <summary>
        /// Gets the transition base offset to the transition block from the beginning of the stream.
        /// </summary>
        /// <value>The transition base.</value>
        public int TransitionBase { get; }
        /// <summary>
        /// Gets the prefix of the current node.
        /// </summary>
        /// <value>The prefix.</value>
        public string Prefix { get; private set; }
        /// <summary>
        /// Gets a copy of the stream (that is possibly invalidated by this class).
        /// </summary>
        /// <value>The transitions.</value>
        public MemoryStream Transitions { get; }
        /// <summary>
        /// Gets the number of successors.
        /// </summary>
        /// <value>The number of successors.</value>
        public int NumberOfSuccessors { get; private set; }
        /// <summary>
        /// Gets the number of values reachable at the current point in the trie.
        /// </summary>
        /// <value>The number of values.</value>
        public int NumberOfValues { get; private set; }
        /// <summary>
        /// The reading state.
        /// </summary>
        protected enum ReadingState
        {
            Initial,
            Successors,
            Values
        }
        /// <summary>
        /// Gets the current state.
        /// </summary>
        /// <value>The current state.</value>
        protected ReadingState RState { get; private set; }
        /// <summary>
        /// Gets the state of the current.
        /// </summary>
        /// <value>The state of the current.</value>
        public int CurrentState { get; private set; }
        /// <summary>
        /// The names read from the trie.
        /// </summary>
        private readonly Lazy<string[]> _allnames;
        /// <summary>
        /// The buffer containing the index array. 
        /// </summary>
        private readonly int[] _index;
        private readonly object _lockobj = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="StringTrieTableReader" /> class.
        /// </summary>
        /// <param name="source">The source.</param>
        public StringTrieTableReader(Stream source)
        {
            // The whole source is copied into memory, so the reader no longer depends on the
            // source stream's position or lifetime.
            Transitions = new MemoryStream();
            source.CopyTo(Transitions);
            Transitions.Position = 0;
            // Header layout: an Int32 state count, an Int32 initial state, then one Int32 offset
            // per state.
            NumberOfStates = ReadInt32();
            InitialState = ReadInt32();
            // Transition data starts right after the header. For example, 3 states give 8 + 4 * 3
            // = 20. Each _index entry is relative to this base.
            TransitionBase = 8 + 4 * NumberOfStates;
            _index = new int[NumberOfStates];
            for (int i = 0; i < NumberOfStates; i++)
                _index[i] = ReadInt32();
            // All names are built on first use only, then cached.
            _allnames = new Lazy<string[]>(ValidateAllNames);
            ReadState(InitialState);
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="StringTrieTableReader"/> class.
        /// </summary>
        /// <param name="data">The data.</param>
        public StringTrieTableReader(byte[] data)
            : this(new MemoryStream(data))
        {
        }

        /// <summary>
        /// Lookups the argument that is an arbitrary string that was used to build the trie.
        /// </summary>
        /// <param name="argument">The argument.</param>
        /// <returns>a list of values.</returns>
        public IEnumerable<string> Lookup(string argument)
        {
            // Reading moves the shared stream position and the current-state properties, so
            // lookups must not interleave.
            lock (_lockobj)
            {
                int successor, next;
                int max = argument.Length;
                // index is the position within the current state's Prefix that the next character
                // must match.
                int index = 0;
                // An empty argument returns the values of the initial state.
                ReadState(InitialState);
                for (next = 0; next < max; next++)
                {
                    char item = argument[next];
                    if (index < Prefix.Length)
                    {
                        if (item != Prefix[index])
                            return new string[0];
                        ++index;
                    }
                    else
                    {
                        // Once the prefix is used up, the next character selects a successor
                        // state.
                        successor = ReadSuccessor(item);
                        if (successor < 0)
                            return new string[0];
                        ReadState(successor);
                        // Set to 1 because the character that selected the successor counts as
                        // that state's first prefix character.
                        index = 1;
                    }
                }
                // The values are read from the shared stream while the lock is still held.
                return new List<string>(ReadValues());
            }
        }

        /// <summary>
        /// Reads all.
        /// </summary>
        /// <returns>
        /// Values read from the trie.
        /// </returns>
        public IEnumerable<string> ReadAll()
        {
            return _allnames.Value;
        }
        /// <summary>
        /// Reads the state that occurs in the 'Transitions' stream to be ready to evaluate the
        /// successors and set the values in the class.
        /// </summary>
        /// <param name="index">The index.</param>
        private void ReadState(int index)
        {
            // Positions the stream at the state's record: prefix string, successor count, value
            // count, then successor pairs, then values.
            Transitions.Position = TransitionBase + _index[index];
            Prefix = Transitions.ReadString();
            NumberOfSuccessors = Transitions.ReadVarInt32();
            NumberOfValues = Transitions.ReadVarInt32();
            RState = ReadingState.Initial;
            CurrentState = index;
        }
        /// <summary>
        /// Reads the successor.
        /// </summary>
        /// <param name="argument">The argument.</param>
        /// <returns>Either a prefix for a matching state or -1.</returns>
        private int ReadSuccessor(char argument)
        {
            int result = -1;
            if (RState == ReadingState.Initial)
            {
                // Successor pairs of (letter, state) are read one after another. This works only
                // straight after ReadState has positioned the stream.
                for (int i = 0; i < NumberOfSuccessors; ++i)
                {
                    int letter = Transitions.ReadVarInt32();
                    int position = Transitions.ReadVarInt32();
                    if (letter == argument)
                    {
                        result = position;
                        break;
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Reads the values.
        /// </summary>
        /// <returns>The list of values reachable at the current state in the tree (when values exist).</returns>
        private IEnumerable<string> ReadValues()
        {
            // Advances the stream past the successor pairs so the values that follow can be read.
            // A transition on '\0' stops the scan early.
            ReadSuccessor('\0');
            for (int i = 0; i < NumberOfValues; ++i)
                yield return Transitions.ReadString();
        }
        /// <summary>
        /// Validates all names in the object table reading tree.
        /// </summary>
        /// <returns>A list of names stored in the tree.</returns>
        private string[] ValidateAllNames()
        {
            List<string> list = new List<string>();
            lock (_lockobj)
            {
                // Collects the values of every state in state-index order.
                for (int state = 0; state < NumberOfStates; state++)
                {
                    ReadState(state);
                    foreach (string item in ReadValues())
                        list.Add(item);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Reads the int32.
        /// </summary>
        /// <returns>A 32-bit signed integer from the transition table in little endian encoding.</returns>
        private int ReadInt32()
        {
            // BitConverter uses the machine's byte order.
            return BitConverter.ToInt32(Transitions.ReadBuffer(4), 0);
        }
    }
}
