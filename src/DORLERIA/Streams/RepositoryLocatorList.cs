using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace DORLERIA.Streams
{
    /// <summary>
    /// Repositories in the order they were added, each once. GetNext hands them out one after
    /// the other, for trying one location after another.
    /// </summary>
    public class RepositoryLocatorList : IRepositoryBindingSource, IEnumerable<IRepositoryLocator>
    {
        private readonly List<IRepositoryLocator> _locators;
        private int _next;

        /// <summary>
        /// A validating list drops null entries.
        /// </summary>
        public RepositoryLocatorList(bool validate = false)
        {
            Validate = validate;
            _locators = new List<IRepositoryLocator>();
        }

        public RepositoryLocatorList(IEnumerable<IRepositoryLocator> locators) : this()
        {
            AddRange(locators);
        }

        public bool Validate { get; }

        public int Count
        {
            get { lock (_locators) { return _locators.Count; } }
        }

        public IEnumerable<IRepositoryLocator> Locators
        {
            get { lock (_locators) { return _locators.ToList(); } }
        }

        public IEnumerable<string> Locations => Locators.Select(l => l?.Location);

        /// <summary>
        /// False when the locator is in the list already (or is null in a validating list).
        /// </summary>
        public bool Add(IRepositoryLocator locator)
        {
            lock (_locators)
            {
                if ((Validate && locator == null) || _locators.Contains(locator))
                {
                    return false;
                }
                _locators.Add(locator);
                return true;
            }
        }

        public void Add(IRepositoryBindingSource bs)
        {
            if (bs != null)
            {
                AddRange(bs.GetRepositories());
            }
        }

        public void AddRange(IEnumerable<IRepositoryLocator> locators)
        {
            if (locators != null)
            {
                foreach (var locator in locators)
                {
                    Add(locator);
                }
            }
        }

        /// <summary>
        /// The next repository not handed out yet, or null when all have been.
        /// </summary>
        public IRepositoryLocator GetNext()
        {
            lock (_locators)
            {
                return _next < _locators.Count ? _locators[_next++] : null;
            }
        }

        public RepositoryLocatorList GetRepositories() => this;

        public IEnumerator<IRepositoryLocator> GetEnumerator() => Locators.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
