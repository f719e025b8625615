/*
 * Wraps the Store context of the running app: CheckForUpdatesAsync lists pending package updates
 * for the app and its optional packages, and InstallUpdatesAsync asks the Store to download and
 * install such a list.
 */
using Windows.Services.Store;

namespace TorrentClient
{
    public sealed class StoreUpdateService
    {
        private readonly StoreContext _storeContext;

        public StoreUpdateService()
        {
            _storeContext = StoreContext.GetDefault();
        }

        public async Task<IReadOnlyList<StorePackageUpdate>> CheckForUpdatesAsync()
        {
            return await _storeContext.GetAppAndOptionalStorePackageUpdatesAsync();
        }

        public async Task<StorePackageUpdateResult> InstallUpdatesAsync(
            IReadOnlyList<StorePackageUpdate> updates)
        {
            // A null or empty list is rejected with ArgumentException before any Store request is
            // made.
            if (updates == null || updates.Count == 0)
            {
                throw new System.ArgumentException(
                    "No updates are available.",
                    nameof(updates));
            }

            return await _storeContext.RequestDownloadAndInstallStorePackageUpdatesAsync(updates);
        }
    }
}
