using Common;
using SQL2DB.BlockDevices.Abstract;
using SQL2DB.BlockDevices.Data;
using SQL2DB.Interop;
using SQL2DB.PhysicalSchema;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace SQL2DB.BlockDevices
{
    /// <summary>
    /// The block-device containers of the process, by container key, and the block-device
    /// callbacks through which the native engine reads and writes the files of a catalog: the
    /// engine names a file as "&lt;container key&gt;/&lt;file name&gt;" and then reads and writes it
    /// by the handle that opening returned.
    /// </summary>
    public class BlockDeviceManager
    {
        private static readonly Lazy<BlockDeviceManager> _instance = new Lazy<BlockDeviceManager>(() => new BlockDeviceManager());

        public static BlockDeviceManager Instance => _instance.Value;

        /// <summary>
        /// The driver that keeps a catalog's files in a container file.
        /// </summary>
        public const string ContainerDriver = "cs:";

        private readonly object _lock = new object();
        private readonly Dictionary<string, BlockDeviceContainer> _containers = new Dictionary<string, BlockDeviceContainer>();
        private readonly Dictionary<int, BlockDeviceFile> _files = new Dictionary<int, BlockDeviceFile>();

        // kept for as long as the engine may call them
        private readonly BlockDeviceCallback.BD_CALLBACK_SETUP _setup;
        private readonly BlockDeviceCallback.BD_CALLBACK_IO _io;
        private bool _registered;

        public IEnumerable<BlockDeviceContainer> Containers
        {
            get { lock (_lock) return _containers.Values.ToArray(); }
        }

        private BlockDeviceManager()
        {
            _setup = Setup;
            _io = IO;
        }

        /// <summary>
        /// Without a driver the files directory is used as it is. With the container driver the
        /// container file is opened (created if missing), the protection applied and the container
        /// mounted; the result is its key, the directory the engine is given.
        /// </summary>
        public string MapDirectory(BlockDeviceContainerParameters parameters)
        {
            if (parameters.BlockDeviceDriver == null)
                return parameters.FilesDirectory;
            if (parameters.BlockDeviceDriver != ContainerDriver)
                throw new NotSupportedException($"E4225-20: block-device driver {parameters.BlockDeviceDriver.Quote()} was not supported.");

            var container = OpenContainer(parameters.FilesDirectory);
            if (parameters.Protection != null)
                container.SetProtection(parameters.Protection);
            container.Mount();
            RegisterCallbacks();
            return container.ContainerKey;
        }

        /// <summary>
        /// The container of the file at the path, opened once per process.
        /// </summary>
        public BlockDeviceContainer OpenContainer(string path)
        {
            var physicalpath = Path.GetFullPath(path);
            lock (_lock)
            {
                var container = _containers.Values.FirstOrDefault(c => c.PhysicalPath == physicalpath);
                if (container == null)
                {
                    container = new BDCS4225(physicalpath);
                    _containers.Add(container.ContainerKey, container);
                }
                return container;
            }
        }

        /// <summary>
        /// Closes every container.
        /// </summary>
        public static void Cleanup()
        {
            if (!_instance.IsValueCreated)
                return;
            BlockDeviceContainer[] containers;
            lock (Instance._lock)
            {
                containers = Instance._containers.Values.ToArray();
                Instance._containers.Clear();
                Instance._files.Clear();
            }
            foreach (var container in containers)
                container.Dispose();
        }

        private void RegisterCallbacks()
        {
            lock (_lock)
            {
                if (_registered)
                    return;
                try
                {
                    var status = BlockDeviceConfiguration.BdCSharpSetCallback(Marshal.GetFunctionPointerForDelegate(_setup), Marshal.GetFunctionPointerForDelegate(_io));
                    if (status != DB_STATUS.SUCCESS)
                        throw new Exceptions.BlockDeviceException(status, "E4225-21: block-device callbacks were not accepted.");
                    _registered = true;
                }
                catch (DllNotFoundException)
                {
                    // the engine library is not there: nothing can call back yet
                    Log.Debug("M4225-22: block-device callbacks not registered, the engine library was not found.");
                }
            }
        }

        private DB_STATUS Setup(BD_CALLBACK_ACTION action, string filename, int characteristic, ref int handle, ref long filesize)
        {
            try
            {
                BlockDeviceFile file;
                switch (action)
                {
                    case BD_CALLBACK_ACTION.BDCS_DEVICE_OPEN:
                        var separator = filename.IndexOfAny(new[] { '/', '\\' });
                        BlockDeviceContainer container;
                        lock (_lock)
                            _containers.TryGetValue(separator < 0 ? filename : filename.Substring(0, separator), out container);
                        if (container == null || separator < 0)
                            return DB_STATUS.E_BD_CONTAINER_NOT_FOUND;
                        file = container.Open(filename.Substring(separator + 1), (DeviceKind)characteristic);
                        lock (_lock)
                            _files[file.HandleNumber] = file;
                        handle = file.HandleNumber;
                        filesize = file.FileSize;
                        return DB_STATUS.SUCCESS;
                    case BD_CALLBACK_ACTION.BDCS_DEVICE_CLOSE:
                        if ((file = GetFile(handle)) == null)
                            return DB_STATUS.E_INVALID_DEVICE_ID;
                        file.Close();
                        // a file closed for the last time leaves its container
                        if (!file.Container.Files.Contains(file))
                            lock (_lock)
                                _files.Remove(handle);
                        return DB_STATUS.SUCCESS;
                    case BD_CALLBACK_ACTION.BDCS_STATUS:
                        if ((file = GetFile(handle)) == null)
                            return DB_STATUS.E_INVALID_DEVICE_ID;
                        filesize = file.FileSize;
                        return DB_STATUS.SUCCESS;
                    default:
                        return DB_STATUS.E_BD_ACTION_UNSUPPORTED;
                }
            }
            catch (Exception error)
            {
                Log.Error("E4225-23: block-device {0} of {1} failed: {2}", action, filename.Quote(), error.Message);
                return DB_STATUS.E_DB_ACTION_EXCEPTION;
            }
        }

        private DB_STATUS IO(BD_CALLBACK_ACTION action, int handle, long lba, nint buffer, int length)
        {
            try
            {
                var file = GetFile(handle);
                if (file == null)
                    return DB_STATUS.E_INVALID_DEVICE_ID;
                var io = new IOParameters { BufferPtr = buffer, Length = length, FileOffset = lba };
                switch (action)
                {
                    case BD_CALLBACK_ACTION.BDCS_DEVICE_READ:
                        file.Read(io);
                        return DB_STATUS.SUCCESS;
                    case BD_CALLBACK_ACTION.BDCS_DEVICE_WRITE:
                        file.Write(io);
                        return DB_STATUS.SUCCESS;
                    case BD_CALLBACK_ACTION.BDCS_DEVICE_FLUSH:
                        // every block is flushed as it is written
                        return DB_STATUS.SUCCESS;
                    default:
                        return DB_STATUS.E_BD_ACTION_UNSUPPORTED;
                }
            }
            catch (Exception error)
            {
                Log.Error("E4225-24: block-device {0} of handle {1} failed: {2}", action, handle, error.Message);
                return DB_STATUS.E_DB_ACTION_EXCEPTION;
            }
        }

        private BlockDeviceFile GetFile(int handle)
        {
            lock (_lock)
                return _files.TryGetValue(handle, out var file) ? file : null;
        }
    }
}
