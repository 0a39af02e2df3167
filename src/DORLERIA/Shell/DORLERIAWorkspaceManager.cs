using DORLERIA.Repositories;
using Common;
using System;
using System.Collections.Generic;

namespace DORLERIA.Shell
{
    /// <summary>
    /// Managtes the mappping between workspacekeys and workspaces
    /// </summary>
    public static class DORLERIAWorkspaceManager
    {
        /// <summary>
        /// This map is process-wide and shared by all callers. Every access locks on the map
        /// itself.
        /// </summary>
        private static Dictionary<string, IWorkspace> _map = new Dictionary<string, IWorkspace>();


        /// <summary>
        /// Register a mapping between the workspace key and a workspace. 
        /// </summary>
        /// <param name="workspace"></param>
        /// <param name="wskey"></param>
        /// <exception cref="ArgumentException"></exception>
        public static void Register(IWorkspace workspace, string wskey = null, bool unregister = false )
        {
            // With no explicit key, the workspace's own key is used. It is validated before the
            // lock, so malformed keys never reach the map.
            wskey = wskey ?? workspace.WorkspaceKey;

            if (!NameValidation.ValidateFileName(wskey)) {
                throw new ArgumentException("E5263-05: workspace key argument malformed.");
            }
            
            lock (_map) {
                // Registering the same instance again is a no-op. Unregistering removes the key
                // only when it maps to this same reference. An unknown key is ignored on
                // unregister. A different workspace under the key throws even when unregister is
                // set.
                if (_map.TryGetValue(wskey, out var ws)) {
                    if (ws == workspace) {
                        if (unregister) {
                            _map.Remove(wskey);
                        }
                    } else {
                        throw new ArgumentException("E5263-04: another workspace is already registered under the same name.");
                    }
                } else if (!unregister) {
                    _map.Add(wskey, workspace);
                }
            }
        }

        /// <summary>
        /// Attempt to find the workspace related to the given key.
        /// </summary>
        /// <param name="wskey"></param>
        /// <param name="workspace"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        public static bool TryLookup(string wskey, out IWorkspace workspace)
        {
            // A malformed key throws here instead of returning false.
            if (!NameValidation.ValidateFileName(wskey)) {
                throw new ArgumentException("E5263-12: missing or malformed workspace-key.");
            }
            lock (_map) {
                return _map.TryGetValue(wskey, out workspace);
            }
        }

        /// <summary>
        /// Clear the entire map.
        /// </summary>
        public static void Clear()
        {
            lock (_map) {
                _map.Clear();
            }
        }
    }
}
