/*
 * Stands in for the control panel SDK's extension methods that the plugin calls: raising an event
 * that may have no handler, waiting on a task from synchronous code, and ForEach over a sequence.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ModuleShared
{
	public static class Extensions
	{
		/// <summary>
		/// Raises the event; does nothing when it has no handler.
		/// </summary>
		public static void InvokeSafe<T>(this EventHandler<T> handler, object sender, T args)
		{
			handler?.Invoke(sender, args);
		}

		public static void UnwrapTask(this Task task)
		{
			task.GetAwaiter().GetResult();
		}

		public static T UnwrapTask<T>(this Task<T> task)
		{
			return task.GetAwaiter().GetResult();
		}

		public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
		{
			foreach (T item in items)
			{
				action(item);
			}
		}
	}
}
