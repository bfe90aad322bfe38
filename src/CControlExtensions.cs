using System;
using System.Windows.Forms;

namespace PanelAssignment
{
	internal static class CControlExtensions
	{
		/// <summary>
		/// Run the invoker on the thread that owns the control.
		/// </summary>
		public static void InvokeOnOwnerThread<T>(this T control, Action<T> invoker) where T : Control
		{
			if (control.InvokeRequired)
			{
				// Control.Invoke is synchronous: the calling thread waits until the owner thread
				// has run the invoker.
				control.Invoke(invoker, control);
			}
			else
			{
				invoker(control);
			}
		}

		/// <summary>
		/// Run the action on the thread that owns the control.
		/// </summary>
		public static void Invoke(this Control @this, Action action)
		{
			if (@this == null) throw new ArgumentNullException("@this");
			if (action == null) throw new ArgumentNullException("action");
			if (@this.InvokeRequired)
			{
				// The cast binds this call to Control.Invoke(Delegate), not to this extension.
				@this.Invoke((Delegate)action);
			}
			else
			{
				action();
			}
		}
	}
}
