using System.IO;
using MQExplorer;
using Xunit;

// The program keeps its settings in static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MQExplorer.Tests
{
	/// <summary>
	/// Runs the program as its start does and keeps what it printed.
	/// </summary>
	public static class Cli
	{
		public static (int Code, string Output) Run(params string[] args)
		{
			var output = new StringWriter();
			int code = Program.Run(args, output);
			return (code, output.ToString());
		}
	}
}
