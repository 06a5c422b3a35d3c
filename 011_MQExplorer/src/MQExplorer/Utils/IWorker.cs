using System.Threading;

namespace MQExplorer.Utils
{
	/// <summary>
	/// A long operation's view of the one that runs it: progress to report and a request to stop.
	/// </summary>
	public interface IWorker
	{
		bool CancellationPending { get; }
		CancellationToken CancellationToken { get; }
		void ReportProgress(string text);
		void ReportProgress(string text, uint current, uint total, string details = null);
	}

	/// <summary>
	/// Runs an operation on the caller's thread, with nobody to cancel it or to watch its progress.
	/// </summary>
	public class ForegroundWorker : IWorker
	{
		public bool CancellationPending
		{
			get { return false; }
		}

		public CancellationToken CancellationToken
		{
			get { return CancellationToken.None; }
		}

		public void ReportProgress(string text)
		{
		}

		public void ReportProgress(string text, uint current, uint total, string details = null)
		{
		}
	}
}
