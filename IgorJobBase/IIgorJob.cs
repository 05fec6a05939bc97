/*
 * Contract for a named job chosen by a command-line switch that writes its output through a
 * caller-supplied string callback.
 */
using System;

namespace IgorJobBase
{
	public interface IIgorJob
	{
		string JobName { get; }
		string HelpText { get; }
		string Switch { get; }
		void Execute(params object[] args);
		void SetOutput(Action<string> outputAction);
		bool SwitchMatch(string arg);
	}
}
