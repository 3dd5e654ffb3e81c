/*
 * Stands in for the control panel SDK's logging: the ILogger that the panel hands to a plugin, and
 * Utilities, whose DefaultLogger every client and server falls back on when none is handed in.
 * ConsoleLogger writes each entry to the console's error stream, so standard output keeps only what
 * a program prints itself.
 */
using System;
using System.Collections.Generic;

namespace ModuleShared
{
	public interface ILogger
	{
		void Info(string message);
		void Error(string message);
		void Warning(string message);
		void Debug(string message);
		void Developer(string message);
		void Activity(string message);
		void SetContext(string context);
		void WriteException(Exception ex);
		void WriteExceptionDebug(Exception ex);
	}

	public class ConsoleLogger : ILogger
	{
		private string context = "";

		public void Info(string message) => Write("Info", message);
		public void Error(string message) => Write("Error", message);
		public void Warning(string message) => Write("Warning", message);
		public void Debug(string message) => Write("Debug", message);
		public void Developer(string message) => Write("Developer", message);
		public void Activity(string message) => Write("Activity", message);
		public void SetContext(string context) => this.context = context;
		public void WriteException(Exception ex) => Write("Exception", ex.ToString());
		public void WriteExceptionDebug(Exception ex) => Write("Debug", ex.ToString());

		private void Write(string level, string message)
		{
			Console.Error.WriteLine($"[{level}{(context == "" ? "" : "/" + context)}] {message}");
		}
	}

	public static class Utilities
	{
		public static ILogger DefaultLogger { get; set; } = new ConsoleLogger();

		public static IEnumerable<T> EnumerableFrom<T>(params T[] items)
		{
			return items;
		}
	}
}
