/*
 * Calls the SQL Azure Import/Export service over HTTP. TriggerExport and TriggerImport POST a
 * serialized ExportInput or ImportInput and get back a Guid request id; GetOperationProgress polls
 * the Status resource with that id and converts the reply to a percentage; TestConnection checks
 * the endpoint answers. Each public method goes through ExecuteHelper, which builds a WebRequest
 * with an XML content type, lets one callback write the body and another read the response with
 * DataContractSerializer. The logger is the only instance state and is set once in the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Web;
using ExecutionTool.CopyDatabase;
using ExecutionTool.Common;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Microsoft.Practices.ServiceLocation;
using DacIEServiceCli.IEService;

namespace ExecutionTool.ImportExport
{
    public class ImportExportServiceAdatper : IImportExportServiceAdatper
    {
        private readonly LogWriter logger;

        /// <summary>
        /// With no logger passed, one is fetched from ServiceLocator.Current, so a locator must be
        /// configured before using the parameterless form.
        /// </summary>
        public ImportExportServiceAdatper(LogWriter logger = null)
        {
            this.logger = logger ?? ServiceLocator.Current.GetInstance<LogWriter>();
        }

        /// <summary>
        /// Returns 100 for a completed request, the parsed percentage while running and 0
        /// otherwise; an empty status list or a reported error message throws StepFaultException
        /// tagged with stepType.
        /// </summary>
        public double GetOperationProgress(
            string endpoint, 
            Profile.SqlAzureLocation source,
            Guid statusTrackId, 
            StepType stepType)
        {
            logger.LogVerbose(string.Format("Getting [{0}] operation progress. [{1}][{2}][{3}]...",
                stepType, endpoint, source.ServerName, statusTrackId));

            // Server, user name and password go as URL-encoded query parameters, so a password a&b
            // is sent as a%26b rather than splitting the query; the id uses format D, 32 hex
            // digits in hyphenated groups.
            var uriString = string.Format("{4}/Status?servername={0}&username={1}&password={2}&reqId={3}",
                HttpUtility.UrlEncode(source.ServerName),
                HttpUtility.UrlEncode(source.UserName),
                HttpUtility.UrlEncode(source.Password),
                statusTrackId.ToString("D"),
                endpoint);

            var uri = new Uri(uriString);
            var progress =
                ExecuteHelper(uri, Constants.HttpGet, null,
                    respStream =>
                    {
                        // The reply body is a DataContract-serialized StatusInfo list; only its
                        // first element is inspected.
                        var serializer = new DataContractSerializer(typeof(List<StatusInfo>));
                        var statusInfoList = (List<StatusInfo>)serializer.ReadObject(respStream);
                        if (statusInfoList.Count <= 0)
                        {
                            // Code 20 marks an empty list and code 21 a reported error; both
                            // propagate out through ExecuteHelper to the caller.
                            throw new StepFaultException(
                                string.Format("Status for the specified request [{0}] not found.", statusTrackId),
                                stepType,
                                20,
                                null);
                        }

                        var statusInfo = statusInfoList[0];
                        if (!string.IsNullOrWhiteSpace(statusInfo.ErrorMessage))
                        {
                            throw new StepFaultException(
                                statusInfo.ErrorMessage,
                                stepType,
                                21,
                                null);
                        }

                        var status = statusInfo.Status;
                        // Checked first and by substring, so any status containing Completed
                        // yields 100 whatever else it contains.
                        if (status.Contains("Completed"))
                        {
                            return 100d;
                        }
                        if (status.Contains("Running"))
                        {
                            // Keeps the text between the first and second '=' without spaces or
                            // percent signs: a status like "Running, Progress = 42.5%" gives "
                            // 42.5%", then "42.5", then 42.5; text that fails TryParse in the
                            // current culture gives 0.
                            var progressString = status.Split('=')[1].Trim(' ', '%');
                            double progressValue;
                            return double.TryParse(progressString, out progressValue) ? progressValue : 0d;
                        }
                        // Any status containing neither word reports 0.
                        return 0d;
                    }
                );
            logger.LogVerbose(
                string.Format("Got [{0}] operation progress ({4}%). [{1}][{2}][{3}].",
                stepType, endpoint, source.ServerName, statusTrackId, progress));

            return progress;
        }

        public void TestConnection(string endpoint)
        {
            Helper.LogVerbose(logger,
                string.Format("Testing SQL Azure Import/Export service endpoint [{0}]...", endpoint));
            // The Test resource must return a DataContract int; the value is discarded, so the
            // check passes when the request succeeds and the body deserializes, otherwise the
            // WebException or serialization exception reaches the caller.
            var uri = new Uri(endpoint + "/Test");
            ExecuteHelper(uri, Constants.HttpGet, null, responseStream =>
                {
                    var ser = new DataContractSerializer(typeof(int));
                    var result = (int)ser.ReadObject(responseStream);
                    return result;
                });
            Helper.LogVerbose(logger,
                string.Format("Tested SQL Azure Import/Export service endpoint [{0}].", endpoint));
        }

        /// <summary>
        /// Starts exporting databaseNameToExport to blobUri and returns the service's request id,
        /// which GetOperationProgress takes as statusTrackId.
        /// </summary>
        public Guid TriggerExport(
            string endpoint, 
            Profile.SqlAzureLocation sourceSqlAzureLocation,
            Profile.AzureStorageLocation targetAzureStorage, 
            string blobUri,
            string databaseNameToExport)
        {
            Helper.LogVerbose(logger,
                string.Format("Tiggering export service operation. [{0}][{1}][{2}]...",
                    endpoint, sourceSqlAzureLocation.ServerName, blobUri));
            var uri = new Uri(endpoint + "/Export");
            var resultStatusTrackId = ExecuteHelper(uri, Constants.HttpPost,
                reqStream =>
                {
                    // The body carries the source connection with the database name, plus the
                    // storage access key and blob URI.
                    var ser = new DataContractSerializer(typeof(ExportInput));
                    ser.WriteObject(reqStream,
                        GetExportInput(
                            sourceSqlAzureLocation,
                            targetAzureStorage,
                            blobUri,
                            databaseNameToExport));
                },
                respStream =>
                {
                    var ser = new DataContractSerializer(typeof(Guid));
                    var requestId = (Guid)ser.ReadObject(respStream);
                    return requestId;
                });
            Helper.LogVerbose(logger,
                string.Format("Tiggered export service operation. [{0}][{1}][{2}].",
                    endpoint, sourceSqlAzureLocation.ServerName, blobUri));
            return resultStatusTrackId;
        }

        /// <summary>
        /// Starts importing the bacpac at blobUri into databaseNameToImport and returns the request
        /// id used for progress polling.
        /// </summary>
        public Guid TriggerImport(string endpoint, Profile.SqlAzureLocation targetSqlAzureLocation,
            Profile.AzureStorageLocation sourceAzureStorage, string blobUri,
            SqlAzureDatabaseInfo databaseInfo, string databaseNameToImport)
        {
            Helper.LogVerbose(logger,
                string.Format("Tiggering import service operation. [{0}][{1}][{2}]...",
                    endpoint, targetSqlAzureLocation.ServerName, blobUri));
            var uri = new Uri(endpoint + "/Import");
            var resultStatusTrackId = ExecuteHelper(uri, Constants.HttpPost,
                reqStream =>
                {
                    // Besides connection and blob credentials, the body carries the edition text
                    // and the size from databaseInfo.
                    var ser = new DataContractSerializer(typeof(ImportInput));
                    ser.WriteObject(reqStream,
                        GetImportInput(targetSqlAzureLocation, sourceAzureStorage, blobUri, databaseInfo, databaseNameToImport));
                },
                respStream =>
                {
                    var ser = new DataContractSerializer(typeof(Guid));
                    var requestId = (Guid)ser.ReadObject(respStream);
                    return requestId;
                });
            Helper.LogVerbose(logger,
                string.Format("Tiggered import service operation. [{0}][{1}][{2}].",
                    endpoint, targetSqlAzureLocation.ServerName, blobUri));
            return resultStatusTrackId;
        }

        /// <summary>
        /// Copies server, user and password from the location and adds the database name; shared by
        /// export and import inputs.
        /// </summary>
        private static ConnectionInfo GetConnectionInfo(Profile.SqlAzureLocation source, string databaseNameToImportExport)
        {
            var info = new ConnectionInfo()
            {
                ServerName = source.ServerName,
                UserName = source.UserName,
                Password = source.Password,
                DatabaseName = databaseNameToImportExport
            };
            return info;
        }

        private static ExportInput GetExportInput(Profile.SqlAzureLocation source, Profile.AzureStorageLocation target,
            string blobUri, string databaseNameToExport)
        {
            var input = new ExportInput()
            {
                ConnectionInfo = GetConnectionInfo(source, databaseNameToExport),
                BlobCredentials = new BlobStorageAccessKeyCredentials()
                {
                    StorageAccessKey = target.AccessKey,
                    Uri = blobUri
                }
            };
            return input;
        }

        private static ImportInput GetImportInput(Profile.SqlAzureLocation targetSqlAzureLocation, Profile.AzureStorageLocation sourceAzureStorage, string blobUri,
            SqlAzureDatabaseInfo databaseInfo, string databaseNameToImport)
        {
            // Edition is sent as its ToString text; a fractional MaxSizeInGb is rounded by
            // Convert.ToInt32 to the nearest integer, halves to even, so 2.5 becomes 2.
            var input = new ImportInput()
            {
                ConnectionInfo = GetConnectionInfo(targetSqlAzureLocation, databaseNameToImport),
                BlobCredentials = new BlobStorageAccessKeyCredentials()
                {
                    StorageAccessKey = sourceAzureStorage.AccessKey,
                    Uri = blobUri
                },
                AzureEdition = databaseInfo.Edition.ToString(),
                DatabaseSizeInGB = Convert.ToInt32(databaseInfo.MaxSizeInGb)
            };
            return input;
        }

        private T ExecuteHelper<T>(
            Uri operationUri,
            string method,
            Action<Stream> postFactory,
            Func<Stream, T> responseProcessFactory)
        {
            // GetLeftPart(UriPartial.Path) drops the query string, so the Status URL's credentials
            // stay out of this log line.
            Helper.LogVerbose(logger,
                string.Format("Requesting endpoint [{0}]...", operationUri.GetLeftPart(UriPartial.Path)));
            var request = WebRequest.Create(operationUri);
            request.Method = method;
            request.ContentType = Constants.ContentType;
            // GET calls pass no body callback and never open the request stream; for POST the
            // stream is written and disposed before GetResponse, so the body is complete first.
            if (postFactory != null)
            {
                using (
                    var reqStream = request.GetRequestStream())
                {
                    postFactory(reqStream);
                }
            }
            if (responseProcessFactory != null)
            {
                // Response and stream are disposed once the callback returns, so it must read all
                // it needs inside the callback.
                using (var response = request.GetResponse())
                {
                    using (var respStream = response.GetResponseStream())
                    {
                        return responseProcessFactory(respStream);
                    }
                }
            }
            // Reached only without a response callback; no response is read and default(T) is
            // returned.
            return default(T);
        }
        
        #region Constants
        /// <summary>
        /// Every request declares application/xml to match the DataContract XML bodies.
        /// </summary>
        private sealed class Constants
        {
            public const string HttpGet = "GET";
            public const string HttpPost = "POST";
            public const string ContentType = "application/xml";
        }
        #endregion
    }
}
