using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Evbevik.GUI.Shared.Settings;
using Xunit;

namespace MQExplorer.Tests.RabbitMQ
{
	/// <summary>
	/// The local broker (.ci/hosts/rabbitmq.sh) and machines on it.
	/// </summary>
	public static class RMQ
	{
		public static readonly string Host = Environment.GetEnvironmentVariable("MQE_RMQ_HOST") ?? "localhost";
		/// <summary>
		/// Names of this run, so leftovers of earlier runs do not matter.
		/// </summary>
		public static readonly string Run = Guid.NewGuid().ToString("N").Substring(0, 6);

		private static string Port(string name, string port) => Environment.GetEnvironmentVariable(name) ?? port;

		/// <summary>
		/// Adds a machine for the broker, named alias - host (RabbitMQ), and returns that name.
		/// </summary>
		public static string AddMachine(string alias, params string[] properties)
		{
			string name = alias + " - " + Host + " (RabbitMQ)";
			Cli.Run("remove-machine", name);
			var args = new[] { "add-machine", "RabbitMQ", Host, "UseAlternativeName=true", "AlternativeName=" + alias, "Username=test", "Password=test",
				"AmqpPort=" + Port("MQE_RMQ_AMQP_PORT", "5672"), "ManagementPort=" + Port("MQE_RMQ_MGMT_PORT", "15672"), "StreamPort=" + Port("MQE_RMQ_STREAM_PORT", "5552") };
			Ok(Concat(args, properties));
			return name;
		}

		public static string[] Concat(string[] first, string[] second)
		{
			var all = new string[first.Length + second.Length];
			first.CopyTo(all, 0);
			second.CopyTo(all, first.Length);
			return all;
		}

		/// <summary>
		/// Runs the program and expects success.
		/// </summary>
		public static string Ok(params string[] args)
		{
			var result = Cli.Run(args);
			Assert.True(result.Code == 0, string.Join(" ", args) + " => " + result.Output);
			return result.Output;
		}

		/// <summary>
		/// Runs the program until its output has the text, as the broker's statistics lag some seconds.
		/// </summary>
		public static string OkOnceItShows(string text, params string[] args)
		{
			string output = Ok(args);
			for (int i = 0; i < 30 && !output.Contains(text); i++)
			{
				System.Threading.Thread.Sleep(500);
				output = Ok(args);
			}
			Assert.Contains(text, output);
			return output;
		}

		/// <summary>
		/// Runs rabbitmqctl on the local broker's node, with the cookie .ci/hosts/rabbitmq.sh keeps in its folder.
		/// </summary>
		public static void Ctl(params string[] args)
		{
			string folder = Path.Combine(Environment.GetEnvironmentVariable("MQE_STATE") ?? "/tmp/mqe-state", "rabbitmq");
			var start = new ProcessStartInfo("rabbitmqctl", "--erlang-cookie " + File.ReadAllText(Path.Combine(folder, ".erlang.cookie")).Trim()
				+ " -n mqe-rabbit@localhost " + string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")))
				{ UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
			start.EnvironmentVariables["HOME"] = folder;
			using (var process = Process.Start(start))
			{
				string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
				process.WaitForExit();
				Assert.True(process.ExitCode == 0, "rabbitmqctl " + string.Join(" ", args) + " => " + output);
			}
		}

		public static string Queue(string name, string vhost = "/") => vhost + ";queues;" + name;
		public static string Exchange(string name, string vhost = "/") => vhost + ";exchanges;" + name;

		public static string Send(string machine, string path, string body, params string[] properties)
		{
			string file = Path.GetTempFileName();
			File.WriteAllText(file, body);
			return Ok(Concat(new[] { "send", machine, path, file }, properties));
		}

		/// <summary>
		/// Runs the action with exclusive consumers switched on or off in the settings.
		/// </summary>
		public static void WithExclusiveConsumers(bool exclusive, Action action)
		{
			UserSettings.Load();
			bool saved = UserSettings.Settings._RMQExclusiveConsumers;
			UserSettings.Settings._RMQExclusiveConsumers = exclusive;
			UserSettings.Save();
			try
			{
				action();
			}
			finally
			{
				UserSettings.Load();
				UserSettings.Settings._RMQExclusiveConsumers = saved;
				UserSettings.Save();
			}
		}
	}
}
