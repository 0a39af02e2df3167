/*
 * Process-wide registry of live engines, created lazily on first access to Instance. Engines add
 * and remove themselves through the two lock-guarded methods; ActiveEngineCount reports how many
 * are currently registered.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using SQL2DB.Interfaces;

namespace SQL2DB.Engine
{
    public class EngineManager
    {
        // singleton provider
        private static readonly Lazy<EngineManager> _instance = new Lazy<EngineManager>(() => new EngineManager());
        public static EngineManager Instance => _instance.Value;

        /// <summary>
        /// A HashSet, so registering the same engine twice keeps one entry and unregistering an
        /// absent engine changes nothing.
        /// </summary>
        private readonly HashSet<IEngine> _activeengines;
        public int ActiveEngineCount => _activeengines.Count;


        private EngineManager()
        {
            _activeengines = new HashSet<IEngine>();
        }

        public void RegisterInstance(IEngine engine)
        {
            // The set itself is the lock object, so concurrent register and unregister calls are
            // serialized.
            lock (_activeengines)
                _activeengines.Add(engine);
        }
        public void UnRegisterEngine(IEngine engine)
        {
            lock (_activeengines)
                _activeengines.Remove(engine);
        }

    }
}
