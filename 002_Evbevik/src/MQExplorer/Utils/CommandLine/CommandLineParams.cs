/*
 * Read-only mode is on whenever a ReadOnly switch appears, in any letter case and with any value.
 */
using CommandLine.Utility;

namespace MQExplorer.Utils.CommandLine
{
	public class CommandLineParams
	{
		private	Arguments arguments;

		public CommandLineParams(string[] args)
		{
			arguments =  new Arguments(args);
		}

		public bool ReadOnlyMode
		{
			get
			{
				return arguments["ReadOnly"] != null;
			}
		}
	}
}
