/*
 * Allows only one running instance per GUID by means of a named system mutex. A subclass passes
 * its GUID to the protected constructor, which waits up to five seconds to acquire the mutex and
 * throws MutexIsOwnedException if it cannot. Dispose disposes the mutex handle at most once.
 */
using System;
using System.Threading;

namespace TelreRex.Enterprise.App
{
	[Serializable]
	public class MutexIsOwnedException : Exception
	{
		public MutexIsOwnedException()
		{
		}

		public MutexIsOwnedException(Exception innerException) : base("Another instance of application is running!",
			innerException)
		{
		}
	}

	public class SingleInstanceApplication : IDisposable
	{
		private readonly Guid _appGuid;
		private readonly bool _hasHandle;
		private readonly Mutex _mutex;

		// To detect redundant calls
		private int disposed;

		protected SingleInstanceApplication(Guid appGuid)
		{
			_appGuid = appGuid;
			// _appGuid must be set before this line because MutexID reads it. The Global\ prefix
			// makes the name shared across sessions.
			_mutex = new Mutex(initiallyOwned: false, MutexID);

			_hasHandle = false;
			try
			{
				try
				{
					TimeSpan span = TimeSpan.FromSeconds(5);

					_hasHandle = _mutex.WaitOne(span, exitContext: false);

					if (_hasHandle == false)
					{
						throw new TimeoutException("Timeout waiting for exclusive access");
					}
				}
				catch (AbandonedMutexException)
				{
					_hasHandle = true;
				}
			}
			catch (TimeoutException e)
			{
				throw new MutexIsOwnedException(e);
			}
		}

		private string MutexID
		{
			get
			{
				const string mask = "D";
				string guid = _appGuid.ToString(mask);
				const string template = @"Global\{{{0}}}";
				return string.Format(template, guid);
			}
		}

		#region IDisposable Members

		public virtual void Dispose()
		{
			// Exchange returns the old flag value, so only the first of several calls, even
			// concurrent ones, reaches the dispose below.
			bool already = Interlocked.Exchange(ref disposed, 1) == 1;
			if (already)
			{
				return;
			}

			_mutex.Dispose();
		}

		#endregion
	}
}
