/*
 * Blocks the calling test thread until an event brings arguments that match, or until a polled
 * condition turns true, and fails the test through an assertion once the timeout in milliseconds
 * runs out.
 */
namespace Tests
{
	/// <summary>
	/// Waits of the tests: an event's arguments, or a condition that becomes true.
	/// </summary>
	internal static class TestWait
	{
		public static T For<T>(Action<EventHandler<T>> oSubscribe, Func<T, bool> oMatch, Action? oStart = null, int nTimeout = 5000)
		{
			TaskCompletionSource<T> oResult = new(TaskCreationOptions.RunContinuationsAsynchronously);
			// The handler is attached before oStart runs, so an event raised at once by the start
			// is not missed; TrySetResult keeps only the first match.
			oSubscribe((_, oArgs) => { if (oMatch(oArgs)) oResult.TrySetResult(oArgs); });
			oStart?.Invoke();
			Assert.True(oResult.Task.Wait(nTimeout), "The awaited event did not come.");
			return oResult.Task.Result;
		}

		public static void Until(Func<bool> oCondition, int nTimeout = 5000)
		{
			DateTime oEnd = DateTime.UtcNow.AddMilliseconds(nTimeout);
			while (!oCondition())
			{
				Assert.True(DateTime.UtcNow < oEnd, "The awaited condition did not come.");
				Thread.Sleep(10);
			}
		}
	}
}
