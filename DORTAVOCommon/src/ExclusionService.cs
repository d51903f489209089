using System;
using System.IO;
using System.Threading;
using System.Security.Principal;
using System.Security.AccessControl;
namespace DORTAVO.Common
{
	/// <summary>
	/// Uses a named system mutex to tell whether another instance already holds the key, and lets a
	/// second instance wait for that holder to let go.
	/// </summary>
	public class ExclusionService : IDisposable
	{
		private Mutex mutex;

		public event EventHandler MutexReleased;

		private string _MutexKey;

		private State _ApplicationState;

		public State ApplicationState { get { return _ApplicationState; }} 
		public string MutexKey { get { return _MutexKey; }}

		public ExclusionService(string MutexKey)
		{
			_MutexKey = MutexKey;
			bool IsNew;
			// Initial ownership is granted only when the mutex is newly created, so only the first
			// instance owns it.
			mutex = new Mutex(true, MutexKey, out IsNew);
			if (IsNew)
			{
				DirectoryInfo info = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
				AuthorizationRuleCollection collection = info.GetAccessControl().GetAccessRules(true, true, typeof(NTAccount));

				MutexSecurity security = mutex.GetAccessControl();
				// Each account with an access rule on the common application data folder gets
				// read, synchronize and modify rights on the mutex, so those accounts can open and
				// wait on it.
				foreach (FileSystemAccessRule item in collection)
				{
					if (item.IdentityReference.Value == "APPLICATION PACKAGE AUTHORITY\\ALL APPLICATION PACKAGES")
					{
						security.SetAccessRule(new MutexAccessRule("ALL APPLICATION PACKAGES", MutexRights.ReadPermissions | MutexRights.Synchronize | MutexRights.Modify, AccessControlType.Allow));
					}
					else
					{
						security.SetAccessRule(new MutexAccessRule(item.IdentityReference.Value, MutexRights.ReadPermissions | MutexRights.Synchronize | MutexRights.Modify, AccessControlType.Allow));
					}
				}

				mutex.SetAccessControl(security);
				_ApplicationState = State.NotRunning;
				GC.KeepAlive(mutex);
			}
			else
			{
				_ApplicationState = State.Running;
			}
		}

		public void StartWaitMutexReleaseThread()
		{
			Thread thread = new Thread(WaitForMutexRelease);
			thread.IsBackground = true;
			thread.Start();
		}

		private void WaitForMutexRelease()
		{
			try
			{
				// Blocks until the owning instance releases the mutex or exits.
				mutex.WaitOne();
			}
			catch (AbandonedMutexException)
			{
				// The other holder ended without releasing; this thread owns the mutex all the same.
			}
			// Ownership belongs to this thread, which ends here, so it is given back at once.
			mutex.ReleaseMutex();
			EventHandler handler = MutexReleased;
			if (handler != null)
			{
				handler(true, null);
			}
		}

		public void Dispose()
		{
			// Only the creating instance owns the mutex, and ownership is per thread, so this must
			// run on the thread that constructed the object.
			if (_ApplicationState == State.NotRunning)
			{
				mutex.ReleaseMutex();
			}
			mutex.Close();
		}

		public enum State
		{
			Running,
			NotRunning
		}
	}
}
