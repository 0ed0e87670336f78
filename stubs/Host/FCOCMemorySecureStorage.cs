// Stand-in for the phone's secure storage: the values are kept in memory only.
using System.Collections.Concurrent;
using PelmeTro.Interfaces;

namespace Stubs.Host
{
	public class FCOCMemorySecureStorage : FCOISecureStorage
	{
		private readonly ConcurrentDictionary<string, string> m_oValues = new();

		public Task<string> GetAsync(string szKey, CancellationToken oCt) => Task.FromResult(m_oValues.TryGetValue(szKey, out string? szValue) ? szValue : null!);

		public Task SetAsync(string szKey, string szValue, CancellationToken oCt)
		{
			m_oValues[szKey] = szValue;
			return Task.CompletedTask;
		}

		public bool Remove(string szKey) => m_oValues.TryRemove(szKey, out _);

		public void RemoveAll() => m_oValues.Clear();
	}
}
