/*
 * Entry point of the command-line tool: it parses switches into CommandLineOptions, validates
 * them, and dispatches to a backup run, a restore run, a connectivity test or the usage text. The
 * service locator is set up before parsing, because every log call resolves its LogWriter through
 * it. Failures from any branch end in LogUnexpectedError, which logs the step and error code when
 * the exception is a StepFaultException and then ends the process with exit code -1; exceptions
 * that escape as unhandled take the same path.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web;
using ExecutionTool.CopyDatabase;
using ExecutionTool.CopyOnPremises;
using ExecutionTool.Profile;
using ExecutionTool.Common;
using ExecutionTool.ImportExport;
using ExecutionTool.Retention;
using Microsoft.Practices.EnterpriseLibrary.Common.Configuration;
using Microsoft.Practices.EnterpriseLibrary.Common.Configuration.Unity;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Microsoft.Practices.ServiceLocation;
using Microsoft.Practices.Unity;

namespace ExecutionTool
{
	class Program
	{
		/// <summary>
		/// Resolved on each access, so it works only after SetupServiceLocator has registered the
		/// locator.
		/// </summary>
		private static LogWriter Logger
		{
			get
			{
				return ServiceLocator.Current.GetInstance<LogWriter>();
			}
		}

		/// <summary>
		/// argIndex is the position of the switch and the value is the next argument; e.g. for -p
		/// -b the token after -p starts with '-', so it counts as missing and ArgumentException is
		/// thrown.
		/// </summary>
		private static string FetchArgValue(IList<string> args, int argIndex, string argName)
		{
			var missingArgException = new ArgumentException(string.Format("Argument value for [-{0}] not found.", argName));

			if (++argIndex >= args.Count)
			{
				throw missingArgException;
			}

			string argValue = args[argIndex];

			if (argValue[0] == '/' || argValue[0] == '-')
			{
				throw missingArgException;
			}

			return argValue;
		}

		private static void LogUnexpectedError(Exception ex)
		{
			var stepFaultException = ex as StepFaultException;
			if (stepFaultException != null)
			{
				Helper.LogError(
					Logger,
					string.Format(
						"Failed on step {0} due to --> {1}",
						stepFaultException.StepType,
						stepFaultException),
					stepFaultException.ErrorCode);
			}
			else
			{
				Helper.LogError(Logger, "Unexpected error happened. --> " + ex, ErrorCodes.UnexpectedError);
			}

			// Ends the process with a nonzero exit code, so the caller of the tool sees the
			// failure.
			Environment.Exit(-1);
		}

		private static void Main(string[] args)
		{
			var program = new Program();
			program.Execute(args);
		}

		private static void PrintLogo()
		{
			var assembly = Assembly.GetExecutingAssembly();
			Console.WriteLine("SQL Azure Data Protector, Execution Tool ({0})", assembly.GetName().Version);
			Console.WriteLine();
		}

		private static void PrintUsage()
		{
			var assembly = Assembly.GetExecutingAssembly();
			string name = assembly.GetName().Name;

			Console.WriteLine("Command Line Parameters:");
			Console.WriteLine("-P[rofile] <profilename>     The profile containing the endpoint information.");
			Console.WriteLine("-H[elp] | -?                 Show this help text.");
			Console.WriteLine("-B[ackup]                    Perform a backup operation.");
			Console.WriteLine("-R[estore] <bacpacname>      Perform a restore operation from the specified backpac file.");
			Console.WriteLine("-R[e]n[ame] <newdbname>      Use this new database name when restoring from a backup.");
			Console.WriteLine("-S(uppress)No(tification)    Suppress the notification after an operation.");
			Console.WriteLine("-T(est)C(onnectivity)O(nly)  Perform connectivity tests only.");
			Console.WriteLine();
			Console.WriteLine();
			Console.WriteLine("Usage:");
			Console.WriteLine("Backup a database by using a specified profile:");
			Console.WriteLine("   {0} -p profile1 -b", name);
			Console.WriteLine();
			Console.WriteLine("Restore a database by using a specified profile and a specified bacpac file: (*1)");
			Console.WriteLine("   {0} -p profile1 -r pocdb.2012-05-01-00-30-00.bacpac", name);
			Console.WriteLine();
			Console.WriteLine("Restore a database by using a specified profile, a specified bacpac file and also a new database name: (*1)");
			Console.WriteLine("   {0} -p profile1 -r pocdb.2012-05-01-00-30-00.bacpac -rn NewDatabaseName", name);
			Console.WriteLine();
			Console.WriteLine("Backup a database by using a specified profile and suppress the completion notification:");
			Console.WriteLine("   {0} -p profile1 -b -sno", name);
			Console.WriteLine();
			Console.WriteLine("Only test connectivity of the specified profile: (*2)");
			Console.WriteLine("   {0} -p profile1 -tco", name);
			Console.WriteLine();

			Console.WriteLine("*Notes and caveats:");
			Console.WriteLine("1. On restore the database with the same name must not exist. A new database is");
			Console.WriteLine("   always created. The original database name, edition and max size will be automatically applied.");
			Console.WriteLine("2. By default, the connectivity will always be tested before running any operations.");

			Console.WriteLine();
		}

		private static CommandLineOptions ProcessCommandLine(IList<string> args)
		{
			var options = new CommandLineOptions();

			// Switches start with '/' or '-' and match case-insensitively in long or short form; a
			// later operation switch overrides an earlier one, e.g. -b -tco ends as
			// TestConnectionOnly.
			for (int i = 0; i < args.Count; i++)
			{
				if (args[i][0] == '/' || args[i][0] == '-')
				{
					string param = args[i].Substring(1);
					switch (param.ToUpper())
					{
						case "PROFILE":
						case "P":
							options.ProfileName = FetchArgValue(args, i, param.ToUpper());
							// Skips the value just consumed by FetchArgValue so it is not parsed
							// as a switch.
							++i;
							break;
						case "BACKUP":
						case "B":
							options.OperationType = OperationType.Backup;
							break;
						case "RESTORE":
						case "R":
							options.OperationType = OperationType.Restore;
							options.RestoreBacpacName = FetchArgValue(args, i, param.ToUpper());
							++i;
							break;
						case "RENAME":
						case "RN":
							options.RestoreDatabaseRename = FetchArgValue(args, i, param.ToUpper());
							++i;
							break;
						case "SUPPRESSNOTIFICATION":
						case "SNO":
							options.ToSuppressNotification = true;
							break;
						case "TESTCONNECTIVITYONLY":
						case "TCO":
							options.OperationType = OperationType.TestConnectionOnly;
							break;
						case "HELP":
						case "H":
						case "?":
							options.OperationType = OperationType.Help;
							break;
						default:
							// An unknown switch asks for help but parsing goes on, so a later
							// switch can still set another operation: -x -b ends as Backup.
							Console.WriteLine("[ERROR] UNKNOWN PARAMETER: {0}", param);
							options.OperationType = OperationType.Help;
							break;
					}
				}
				else
				{
					// A bare token where a switch is expected stops parsing and shows help;
					// switches read before it stay set.
					options.OperationType = OperationType.Help;
					break;
				}
			}

			ValidateOptions(options);

			return options;
		}

		private static void SetupServiceLocator()
		{
			IUnityContainer unityContainer = new UnityContainer();
			var locator = new UnityServiceLocator(unityContainer);
			// The provider lambda captures this locator, so the extension added next is visible to
			// every later lookup.
			ServiceLocator.SetLocatorProvider(() => locator);

			// Adds Enterprise Library's configuration to the container so that LogWriter can be
			// resolved.
			unityContainer.AddNewExtension<EnterpriseLibraryCoreExtension>();
		}

		private static void ValidateOptions(CommandLineOptions options)
		{
			if (options == null)
			{
				throw new ArgumentNullException("options");
			}

			// Backup and restore need a profile name; restore also needs a bacpac name, checked
			// next.
			if ((options.OperationType == OperationType.Backup || options.OperationType == OperationType.Restore) && string.IsNullOrWhiteSpace(options.ProfileName))
			{
				throw new ArgumentException("Profile name must be specified.");
			}

			if ((options.OperationType == OperationType.Restore) && string.IsNullOrWhiteSpace(options.RestoreBacpacName))
			{
				throw new ArgumentException("The backpac name from which to restore must be specified.");
			}
		}

		private void Execute(IList<string> args)
		{
			// Hooked up first so that exceptions escaping outside the try below, including on
			// other threads, are still logged and end the process.
			AppDomain.CurrentDomain.UnhandledException +=
				(sender, eventArgs) => LogUnexpectedError((Exception)eventArgs.ExceptionObject);

			PrintLogo();
			SetupServiceLocator();

			try
			{
				CommandLineOptions commandLineOptions = ProcessCommandLine(args);

				switch (commandLineOptions.OperationType)
				{
					case OperationType.Backup:
						{
							var backupRunner = new BackupRunner(commandLineOptions);
							backupRunner.Run();
						}
						break;
					case OperationType.Restore:
						{
							var restoreRunner = new RestoreRunner(commandLineOptions);
							restoreRunner.Run();
						}
						break;

					case OperationType.TestConnectionOnly:
						{
							// Profile loading sits outside the inner try, so its failure reaches
							// the outer catch without the connectivity wrapper.
							Profile.Profile profile = ProfileFacade.LoadProfile(commandLineOptions.ProfileName);
							try
							{
								var backupRunner = new BackupRunner(commandLineOptions);
								backupRunner.TestConnectivity(profile);
								Helper.LogInformation(Logger, "Test connectivity succeeded.");
							}
							catch (Exception ex)
							{
								// Any connectivity failure is rewrapped with the test-connection
								// error code and then logged by the outer catch.
								throw new StepFaultException(
									"Connectivity test failed, please check log files for details, fix the problem and re-run the operation.",
									StepType.TestConnection,
									ErrorCodes.UnexpectedTestConnectionError,
									ex);

							}
						}
						break;
					default:
						// Help, and any operation not listed above, prints the usage text.
						PrintUsage();
						break;
				}
			}
			catch (Exception ex)
			{
				LogUnexpectedError(ex);
			}
		}

	}
}
