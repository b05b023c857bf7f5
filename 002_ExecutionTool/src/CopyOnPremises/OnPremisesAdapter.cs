/*
 * Reads and writes local files for the on-premises copy: it reports a file's size, lists a
 * folder's files, checks that a target folder exists, and keeps key/value metadata beside a file
 * in the stream named by AdsMetadataName through AdsFile. SetMetadata and GetMetadata share one
 * text format, one line per pair with key and value split by a tab, so metadata written by one is
 * read back by the other. Each call logs a verbose line before and after its work.
 */
using ExecutionTool.Common;
using ExecutionTool.Profile;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Microsoft.Practices.ServiceLocation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ExecutionTool.CopyOnPremises
{
	public class OnPremisesAdapter : IOnPremisesAdapter, IConnectivityTestable<OnPremisesLocation>
	{
		private const string AdsMetadataName = "SqlAzureDataProtector.metadata";
		private readonly LogWriter logger;

		/// <summary>
		/// With no logger given, one is resolved from the service locator, which must already be
		/// set up.
		/// </summary>
		public OnPremisesAdapter(LogWriter logger = null)
		{
			this.logger = logger ?? ServiceLocator.Current.GetInstance<LogWriter>();
		}

		public double GetFileSizeInBytes(string filePath)
		{
			Helper.LogVerbose(logger, string.Format("Getting on-premises file size [{0}]...", filePath));
			var info = new FileInfo(filePath);
			// The length is a long and is widened to double on return.
			long length = info.Length;

			Helper.LogVerbose(logger, string.Format("Got on-premises file size [{1}B] of [{0}].", filePath, length));
			return length;
		}

		public Dictionary<string, string> GetMetadata(string filePath)
		{
			Helper.LogVerbose(logger, string.Format("Getting metadata for file [{0}]...", filePath));
			var metadataString = AdsFile.Read(filePath, AdsMetadataName);
			// RemoveEmptyEntries drops blank lines, such as the empty one after the final line
			// break that SetMetadata writes.
			var lines = metadataString.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

			var buffer = new StringBuilder();
			var metadata = new Dictionary<string, string>();
			foreach (string[] splits in lines.Select(line => line.Split(new[] { '\t' })))
			{
				buffer.Append(string.Format("{0}:{1};", splits[0], splits[1]));
				// A line without a tab makes splits[1] throw, and a repeated key makes Add throw
				// ArgumentException.
				metadata.Add(splits[0], splits[1]);
			}

			Helper.LogVerbose(logger, string.Format("Got metadata [{1}] for file [{0}].", filePath, buffer));
			return metadata;
		}

		public IEnumerable<FileInfo> ListBlobs(string folderPath)
		{
			Helper.LogVerbose(logger, string.Format("Listing files in folder [{0}]...", folderPath));

			// Only files directly in the folder are returned, not those in subfolders; ToList
			// builds the list at once.
			string[] files = Directory.GetFiles(folderPath);

			Helper.LogVerbose(logger, string.Format("Listed [{1}] files in folder [{0}]...", folderPath, files.Length));
			return files.Select(file => new FileInfo(file)).ToList();
		}

		public void SetMetadata(string filePath, Dictionary<string, string> metadata)
		{
			Helper.LogVerbose(logger, string.Format("Setting metadata for file [{0}]...", filePath));

			var buffer = new StringBuilder();
			var buffer2 = new StringBuilder();
			foreach (var kvp in metadata)
			{
				buffer.Append(string.Format("{0}:{1};", kvp.Key, kvp.Value));
				// Example: the pair Edition/Standard becomes the line Edition, a tab, Standard,
				// then a line break, which is the form GetMetadata splits apart.
				buffer2.Append(kvp.Key).Append('\t').Append(kvp.Value).AppendLine();
			}

			AdsFile.Write(buffer2.ToString(), filePath, AdsMetadataName);

			Helper.LogVerbose(logger, string.Format("Set metadata [{1}] for file [{0}].", filePath, buffer));
		}

		public void TestConnection(OnPremisesLocation targetOnPremisesLocation)
		{
			Helper.LogVerbose(logger, string.Format("Testing on-premises location [{0}]...", targetOnPremisesLocation.Location));

			// Only the folder's existence is checked; a missing folder is reported as a
			// StepFaultException so the caller sees a step failure with an error code.
			if (!Directory.Exists(targetOnPremisesLocation.Location))
			{
				throw new StepFaultException(
					string.Format("On-premises location [{0}] doesn't exist.", targetOnPremisesLocation.Location),
					StepType.TestConnection,
					ErrorCodes.CopyingToOnPremisesTestConnectionError);
			}

			Helper.LogVerbose(logger, string.Format("Tested on-premises location [{0}].", targetOnPremisesLocation.Location));
		}
	}
}
