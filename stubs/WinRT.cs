// Stand-in for the WinRT storage provider API of Windows (Windows.Foundation, Windows.Storage,
// Windows.Storage.Provider), which Mono lacks: only the members the program calls. Operations
// run at once on the calling thread; the sync root manager keeps its roots in the registry
// where Windows keeps them.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Windows.Foundation;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started, Completed, Canceled, Error }

    public delegate void AsyncOperationCompletedHandler<T>(IAsyncOperation<T> asyncInfo, AsyncStatus asyncStatus);
    public delegate void AsyncActionCompletedHandler(IAsyncAction asyncInfo, AsyncStatus asyncStatus);

    public interface IAsyncOperation<T>
    {
        AsyncOperationCompletedHandler<T> Completed { get; set; }
        AsyncStatus Status { get; }
        T GetResults();
    }

    public interface IAsyncAction
    {
        AsyncActionCompletedHandler Completed { get; set; }
        AsyncStatus Status { get; }
        void GetResults();
    }

    /// <summary>An operation whose work ran when it was made; GetResults returns or throws its outcome.</summary>
    internal class DoneOperation<T> : IAsyncOperation<T>, IAsyncAction
    {
        private readonly T result;
        private readonly Exception error;
        private AsyncOperationCompletedHandler<T> completed;
        private AsyncActionCompletedHandler actionCompleted;

        public DoneOperation(Func<T> work)
        {
            try { result = work(); } catch (Exception e) { error = e; }
        }

        public AsyncStatus Status { get { return error == null ? AsyncStatus.Completed : AsyncStatus.Error; } }

        // A handler set on a finished operation is called at once.
        public AsyncOperationCompletedHandler<T> Completed
        {
            get { return completed; }
            set { completed = value; if (value != null) value(this, Status); }
        }
        AsyncActionCompletedHandler IAsyncAction.Completed
        {
            get { return actionCompleted; }
            set { actionCompleted = value; if (value != null) value(this, Status); }
        }

        public T GetResults()
        {
            if (error != null) throw error;
            return result;
        }
        void IAsyncAction.GetResults() { GetResults(); }
    }
}

namespace Windows.Storage
{
    public interface IStorageItem
    {
        string Path { get; }
    }

    public sealed class StorageFolder : IStorageItem
    {
        public string Path { get; private set; }

        public static IAsyncOperation<StorageFolder> GetFolderFromPathAsync(string path)
        {
            return new DoneOperation<StorageFolder>(delegate
            {
                if (!Directory.Exists(path)) throw new FileNotFoundException("no such folder", path);
                return new StorageFolder { Path = System.IO.Path.GetFullPath(path) };
            });
        }
    }

    public sealed class StorageFile : IStorageItem
    {
        public string Path { get; private set; }

        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path)
        {
            return new DoneOperation<StorageFile>(delegate
            {
                if (!File.Exists(path)) throw new FileNotFoundException("no such file", path);
                return new StorageFile { Path = System.IO.Path.GetFullPath(path) };
            });
        }
    }
}

namespace Windows.Storage.Provider
{
    public enum StorageProviderHydrationPolicy { Full }
    public enum StorageProviderHydrationPolicyModifier { AutoDehydrationAllowed }
    public enum StorageProviderPopulationPolicy { AlwaysFull }
    public enum StorageProviderInSyncPolicy { PreserveInsyncForSyncEngine }
    public enum StorageProviderHardlinkPolicy { None }
    public enum StorageProviderProtectionMode { Unknown }

    public sealed class StorageProviderItemPropertyDefinition
    {
        public int Id { get; set; }
        public string DisplayNameResource { get; set; }
    }

    public sealed class StorageProviderItemProperty
    {
        public int Id { get; set; }
        public string Value { get; set; }
        public string IconResource { get; set; }
    }

    public sealed class StorageProviderSyncRootInfo
    {
        public string Id { get; set; }
        public StorageFolder Path { get; set; }
        public string DisplayNameResource { get; set; }
        public string IconResource { get; set; }
        public StorageProviderHydrationPolicy HydrationPolicy { get; set; }
        public StorageProviderHydrationPolicyModifier HydrationPolicyModifier { get; set; }
        public StorageProviderPopulationPolicy PopulationPolicy { get; set; }
        public StorageProviderInSyncPolicy InSyncPolicy { get; set; }
        public StorageProviderHardlinkPolicy HardlinkPolicy { get; set; }
        public bool ShowSiblingsAsGroup { get; set; }
        public string Version { get; set; }
        public bool AllowPinning { get; set; }
        public StorageProviderProtectionMode ProtectionMode { get; set; }
        public Uri RecycleBinUri { get; set; }
        public IList<StorageProviderItemPropertyDefinition> StorageProviderItemPropertyDefinitions { get; } = new List<StorageProviderItemPropertyDefinition>();
    }

    public static class StorageProviderSyncRootManager
    {
        private const string Roots = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\SyncRootManager\";

        /// <summary>
        /// Writes the root under HKLM as Windows does. The id must read provider!SID!account:
        /// the folder is listed under UserSyncRoots for that SID.
        /// </summary>
        public static void Register(StorageProviderSyncRootInfo info)
        {
            string[] parts = info.Id.Split('!');
            if (parts.Length != 3) throw new ArgumentException("the id must read provider!SID!account");
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Roots + info.Id))
            {
                k.SetValue("DisplayNameResource", info.DisplayNameResource ?? "");
                k.SetValue("IconResource", info.IconResource ?? "");
                k.SetValue("Version", info.Version ?? "");
                using (RegistryKey users = k.CreateSubKey("UserSyncRoots")) users.SetValue(parts[1], info.Path.Path);
            }
        }

        /// <summary>Throws when no root has that id.</summary>
        public static void Unregister(string id)
        {
            Registry.LocalMachine.DeleteSubKeyTree(Roots + id);
        }
    }

    public static class StorageProviderItemProperties
    {
        public static IAsyncAction SetAsync(IStorageItem item, IEnumerable<StorageProviderItemProperty> itemProperties)
        {
            return new DoneOperation<bool>(delegate
            {
                if (!File.Exists(item.Path) && !Directory.Exists(item.Path)) throw new FileNotFoundException("no such item", item.Path);
                return true;
            });
        }
    }
}
