/*
 * Stands in for the control panel SDK's plugin surface: the AMPPlugin base class that the panel
 * loads, its web methods and setting stores, the config serializer that fills a store, the
 * application wrapper with its readable and writeable console, and the messages that the panel
 * pushes over its stream.
 */
using System;
using System.Collections.Generic;

namespace ModuleShared
{
	public abstract class AMPPlugin
	{
		public abstract void Init(out WebMethodsBase APIMethods);

		public virtual IEnumerable<SettingStore> SettingStores => Array.Empty<SettingStore>();
	}

	public abstract class WebMethodsBase
	{
	}

	public abstract class SettingStore
	{
	}

	public abstract class SettingSectionStore
	{
	}

	public interface IConfigSerializer
	{
		T Load<T>();
	}

	public interface IApplicationWrapper
	{
	}

	public interface IHasReadableConsole
	{
		event EventHandler<ConsoleOutputEventArgs> ConsoleOutputReceived;
	}

	public interface IHasWriteableConsole
	{
		void WriteLine(string line);
	}

	public class ConsoleOutputEventArgs : EventArgs
	{
		public ConsoleEntry Data { get; }

		public ConsoleOutputEventArgs(ConsoleEntry data)
		{
			Data = data;
		}
	}

	public class ConsoleEntry
	{
		public string Contents { get; set; }

		public override string ToString()
		{
			return Contents;
		}
	}

	public class PushedMessage<T>
	{
		public string Source { get; set; }
		public string Message { get; set; }
		public T Parameters { get; set; }
	}
}
