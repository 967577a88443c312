/*
 * Keeps a stack of EventHandler callbacks and runs them when the app domain unloads or the process
 * exits. The static constructor creates the lock object and the single Instance, whose constructor
 * hooks OnExit to both events. Register and OnExit share that lock, so the newest handlers run
 * first.
 */
using System;
using System.Collections;
using System.Security;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;


namespace ShutdownSupport
{
	internal class ExitHandlerStack : Stack
	{
		[SecuritySafeCritical]
		internal void Register(EventHandler handler)
		{
			bool lockTaken = false;
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				RuntimeHelpers.PrepareConstrainedRegions();
				// lockTaken becomes true only once the lock is held, so finally releases it only if
				// taken.
				Monitor.Enter(ExitHandlerStack.syncRoot, ref lockTaken);
				// Prepares the handler for a constrained execution region before it is stored.
				RuntimeHelpers.PrepareDelegate(handler);
				this.Push(handler);
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(ExitHandlerStack.syncRoot);
				}
			}
		}


		private static object syncRoot;

		internal static ExitHandlerStack Instance;

		[SecuritySafeCritical]
		private ExitHandlerStack()
		{
			EventHandler handler = new EventHandler(this.OnExit);
			AppDomain.CurrentDomain.DomainUnload += handler;
			AppDomain.CurrentDomain.ProcessExit += handler;
		}

		[SecurityCritical]
		static ExitHandlerStack()
		{
			ExitHandlerStack.syncRoot = new object();
			// syncRoot must exist before Instance, because Register and OnExit lock on it.
			ExitHandlerStack.Instance = new ExitHandlerStack();
		}

		[PrePrepareMethod]
		[SecurityCritical]
		private void OnExit(object sender, EventArgs e)
		{
			bool lockTaken = false;
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				RuntimeHelpers.PrepareConstrainedRegions();
				Monitor.Enter(ExitHandlerStack.syncRoot, ref lockTaken);
				IEnumerator enumerator = this.GetEnumerator();
				try
				{
					// Stack enumerates top-down. A throwing handler stops the remaining ones, but
					// the finally blocks still release the lock.
					while (enumerator.MoveNext())
					{
						(enumerator.Current as EventHandler).Invoke(sender, e);
					}
				}
				finally
				{
					IDisposable disposable = enumerator as IDisposable;
					if (disposable != null)
					{
						disposable.Dispose();
					}
				}
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(ExitHandlerStack.syncRoot);
				}
			}
		}
	}
}
