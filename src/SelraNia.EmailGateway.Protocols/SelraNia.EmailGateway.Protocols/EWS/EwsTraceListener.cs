/*
 * Writes each EWS trace message to its own file in a base directory, named from a counter and the
 * trace type, such as "1.EwsRequest.txt". Failures are logged and swallowed, so tracing does not
 * interrupt the request.
 */
using System;
using System.IO;
using System.Threading;
using SelraNia.EmailGateway.Logic.Tools;
using Microsoft.Exchange.WebServices.Data;

namespace SelraNia.EmailGateway.Protocols.Ews
{
	#region EwsTraceListener

	class EwsTraceListener : ITraceListener
	{
		private readonly string _basePath;
		private int _counter;

		public EwsTraceListener(string basePath)
		{
			if (string.IsNullOrEmpty(basePath))
			{
				throw new ArgumentException("Argument can't be null or empty.", "basePath");
			}

			_basePath = basePath;
			_counter = 0;
		}

		public void Trace(string traceType, string traceMessage)
		{
			try
			{
				InternalTrace(traceType, traceMessage);
			}
			catch (Exception ex)
			{
				LogTool.Instance.Error("Failed to handle a trace message.", ex);
			}
		}

		private void InternalTrace(string traceType, string traceMessage)
		{
			// Interlocked keeps numbers unique across concurrent calls. Numbering restarts at 1
			// for each new listener, so files with the same name are overwritten.
			int counter = Interlocked.Increment(ref _counter);
			string fileName = string.Format("{0}.{1}.txt", counter, traceType);
			File.WriteAllText(Path.Combine(_basePath, fileName), traceMessage);
		}
	}

	#endregion
}
