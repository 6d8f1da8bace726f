/*
 * Appends timestamped lines to a text file, writing a message only if its level passes the
 * threshold fixed in the constructor, which also logs an opening line at information level.
 */
using System;

namespace ValviVia
{
	public class Logging
	{
		private string logFile;
		private LogLevel logLevel;

		public Logging(string logFilePathAndName, LogLevel level)
		{
			logFile = logFilePathAndName;
			logLevel = level;
			WriteToLogFile("Opened Log File", LogLevel.information);
		}

		public void WriteToLogFile(string message, LogLevel level)
		{
			bool match;


			match = false;
			// Errors always pass; information needs an information or debug threshold; debug needs
			// a debug threshold.
			switch (level)
			{
				case LogLevel.error:
					match = true;
					break;

				case LogLevel.debug:
					if (logLevel == LogLevel.debug)
					{
						match = true;
					}
					break;

				case LogLevel.information:
					if (logLevel == LogLevel.debug || logLevel == LogLevel.information)
					{
						match = true;
					}
					break;
			}
			
			if (match)
			{
				try
				{
					// The file is reopened in append mode for each message, and any write failure
					// is ignored.
					using (System.IO.StreamWriter myFile = new System.IO.StreamWriter(logFile, true))
					{
						myFile.WriteLine(DateTime.Now + " - " + message);
					}
				}
				catch (System.Exception)
				{
				}

			}
		}

		public enum LogLevel { error, information, debug };
	}
}
