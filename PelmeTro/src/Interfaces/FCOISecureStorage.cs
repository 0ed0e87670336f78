using System.Threading;
using System.Threading.Tasks;

namespace PelmeTro.Interfaces
{
    /// <summary>
    /// Interface for device specific Secure storage operations.
    /// </summary>
    public interface FCOISecureStorage
    {
        /// <summary>
        /// Gets an item from secure storage.
        /// </summary>
        /// <param name="szKey">The item's key.</param>
        /// <returns>The value for the specified key or null if there is no value.</returns>
        Task<string> GetAsync(string szKey, CancellationToken oCt);

        /// <summary>
        /// Adds or replaces an item in secure storage.
        /// </summary>
        /// <param name="szKey">The item's key.</param>
        /// <param name="szValue">The value</param>
        Task SetAsync(string szKey, string szValue, CancellationToken oCt);

        /// <summary>
        /// Gets an item from secure storage.
        /// </summary>
        /// <param name="szSection">The item's section.</param>
        /// <param name="szKey">The item's key.</param>
        /// <returns>The value for the specified key or null if there is no value.</returns>
        Task<string> GetAsync(string szSection, string szKey, CancellationToken oCt)
        {
            // The default implementation ignores the section, so sectioned and plain keys share
            // one namespace unless an implementation overrides this.
            return GetAsync(szKey, oCt);
        }

        /// <summary>
        /// Adds or replaces an item in secure storage.
        /// </summary>
        /// <param name="szSection">The item's section.</param>
        /// <param name="szKey">The item's key.</param>
        /// <param name="szValue">The value</param>
        Task SetAsync(string szSection, string szKey, string szValue, CancellationToken oCt)
        {
            // The section is also dropped here, which keeps it consistent with the sectioned
            // GetAsync.
            return SetAsync(szKey, szValue, oCt);
        }

        /// <summary>
        /// Removes an item from secure storage.
        /// </summary>
        bool Remove(string szKey);

        /// <summary>
        /// Removes an item from secure storage.
        /// </summary>
        bool Remove(string szSection, string szKey)
        {
            // Same section-free behaviour as the other default members.
            return Remove(szKey);
        }

        /// <summary>
        /// Remove all items from storage (non standart)
        /// </summary>
        void RemoveAll();
    }
}
