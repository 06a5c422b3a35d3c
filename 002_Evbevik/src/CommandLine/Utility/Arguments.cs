/*
 * Turns command-line arguments into a lookup from switch names to values. A switch starts with -,
 * -- or /, and its value follows after = or :, or comes as the next argument. A switch with no
 * value is stored as "true", and only the first value given for a name is kept.
 */
using System.Collections.Specialized;
using System.Text.RegularExpressions;

namespace CommandLine.Utility
{
	public class Arguments
	{
		private StringDictionary Parameters;

		public Arguments(string[] Args)
		{
			Parameters = new StringDictionary();

			var splitter = new Regex("^-{1,2}|^/|=|:", RegexOptions.IgnoreCase | RegexOptions.Compiled);
			var quoteRemover = new Regex("^['\"]?(.*?)['\"]?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

			string pendingName = null;
			string[] parts;

			foreach (string arg in Args)
			{
				// Splitting into at most three parts decides the case: "-port=80" gives "",
				// "port", "80"; "-verbose" gives "", "verbose"; a bare "80" stays as one part.
				parts = splitter.Split(arg, 3);

				switch (parts.Length)
				{
					case 1:
						// plain value, belongs to the previous switch
						if (pendingName != null)
						{
							if (!Parameters.ContainsKey(pendingName))
							{
								parts[0] = quoteRemover.Replace(parts[0], "$1");
								Parameters.Add(pendingName, parts[0]);
							}
							pendingName = null;
						}
						break;

					case 2:
						// switch without value, value may follow as next argument
						if (pendingName != null && !Parameters.ContainsKey(pendingName))
							Parameters.Add(pendingName, "true");

						pendingName = parts[1];
						break;

					case 3:
						// switch with value in the same argument
						if (pendingName != null && !Parameters.ContainsKey(pendingName))
							Parameters.Add(pendingName, "true");

						pendingName = parts[1];

						if (!Parameters.ContainsKey(pendingName))
						{
							parts[2] = quoteRemover.Replace(parts[2], "$1");
							Parameters.Add(pendingName, parts[2]);
						}

						pendingName = null;
						break;
				}
			}

			// A switch that ends the list still counts as set.
			if (pendingName != null && !Parameters.ContainsKey(pendingName))
				Parameters.Add(pendingName, "true");
		}

		public string this[string Param]
		{
			get
			{
				return Parameters[Param];
			}
		}
	}
}
