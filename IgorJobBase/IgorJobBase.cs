/*
 * Base job that frames each run's output: Execute writes a starred banner with the job name and
 * current time, calls the subclass's Run with raw and newline-appending writers, then writes a
 * closing timestamp. SetOutput must be called before Execute, since every write goes through the
 * Output callback.
 */
using System;
using System.Text;

namespace IgorJobBase
{
	public abstract class IgorJobBase<T> : IIgorJob where T: new()
	{
		protected Action<string> Output;

		public string JobName { get; protected set; }
		public string HelpText { get; protected set; }
		public string Switch { get; protected set; }
		
		public void Execute(params object[] args)
		{
			Output(makeBanner(JobName));
			Run(Output, OutputLine, args);
			Output(writeEnd());
		}

		protected abstract void Run(Action<string> output, Action<string> outputLine, params object[] args);

		protected Action<string>  OutputLine { get { return (s) => Output(s+Environment.NewLine); }}

		protected IgorJobBase(string name, string switchArg, string helpText)
		{
			JobName = name;
			HelpText = helpText;
			Switch = switchArg;
		}

		public void SetOutput(Action<string> outputAction)
		{
			Output = outputAction;
		}

		public bool SwitchMatch(string arg)
		{
			// Leading dashes and case are ignored, so "--Help" matches a switch of "-help".
			var trimmedArg = arg.TrimStart('-').ToLowerInvariant();
			var trimmedSwitch = Switch.TrimStart('-').ToLowerInvariant();
			return trimmedArg == trimmedSwitch;
		}

		private static string makeBanner(string message)
		{
			// Four extra stars cover the "* " and " *" framing, so a 5-character name gets 9-star
			// rules.
			var underlyningLength = message.Length + 4;
			var sb = new StringBuilder();
			sb.Append("\r\n");
			for(var i = 0; i<underlyningLength; i++)
			{
				sb.Append('*');
			}
			sb.Append("\r\n* ");
			sb.Append(message);
			sb.Append(" *\r\n");
			for(var i = 0; i<underlyningLength; i++)
			{
				sb.Append('*');
			}
			sb.Append(string.Format("\r\nD&T: {0}\r\n-----\r\n", DateTime.Now));
			return sb.ToString();
		}

		private static string writeEnd()
		{
			return string.Format("\r\nD&T: {0}\r\n----\r\n", DateTime.Now);
		}
	}
}
