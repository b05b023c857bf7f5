// Part of the SQL Azure stand-in (see Program.cs): the Import/Export service, over the plain HTTP
// requests that the execution tool's ImportExportServiceAdatper makes, with the
// DacIEServiceCli.IEService data contracts. An export writes a bacpac (a small XML document with
// the database's name, edition, size and contents) to the blob it is given, with the access key it
// is given; an import reads one and creates the database. An operation reports Running with a
// percentage for a few seconds, then Completed, or the error that it met.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using DacIEServiceCli.IEService;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;

namespace SqlAzure
{
    public class ImportExportService
    {
        private const double OperationSeconds = 3;

        private readonly Dictionary<Guid, KeyValuePair<DateTime, Task>> operations = new Dictionary<Guid, KeyValuePair<DateTime, Task>>();
        private readonly string password;
        private readonly string userName;

        public ImportExportService(string userName, string password)
        {
            this.userName = userName;
            this.password = password;
        }

        public void Start(string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    Task.Run(() => this.Handle(context));
                }
            }) { IsBackground = true }.Start();
        }

        private static CloudBlockBlob Blob(BlobCredentials credentials)
        {
            var uri = new Uri(credentials.Uri);
            string account = uri.Host.Split('.')[0];
            return new CloudBlockBlob(uri, new StorageCredentials(account, ((BlobStorageAccessKeyCredentials)credentials).StorageAccessKey));
        }

        private static string ServerOf(ConnectionInfo connection)
        {
            return connection.ServerName.Split('.')[0];
        }

        private Guid Begin(ConnectionInfo connection, Action work)
        {
            var id = Guid.NewGuid();
            Task task = Task.Run(() =>
            {
                if (connection.UserName != this.userName || connection.Password != this.password)
                {
                    throw new InvalidOperationException(string.Format("Login failed for user '{0}'.", connection.UserName));
                }

                work();
            });
            lock (this.operations)
            {
                this.operations.Add(id, new KeyValuePair<DateTime, Task>(DateTime.UtcNow, task));
            }

            return id;
        }

        private void Export(ExportInput input)
        {
            Database database = Databases.Find(ServerOf(input.ConnectionInfo), input.ConnectionInfo.DatabaseName);
            if (database == null)
            {
                throw new InvalidOperationException(string.Format("Database '{0}' does not exist.", input.ConnectionInfo.DatabaseName));
            }

            var bacpac = new XElement(
                "bacpac",
                new XAttribute("name", database.Name),
                new XAttribute("edition", database.Edition),
                new XAttribute("maxSizeInGb", database.MaxSizeInGb),
                database.Contents);
            Blob(input.BlobCredentials).UploadText(bacpac.ToString());
        }

        private void Import(ImportInput input)
        {
            XElement bacpac = XElement.Parse(Blob(input.BlobCredentials).DownloadText());
            Databases.Create(ServerOf(input.ConnectionInfo), input.ConnectionInfo.DatabaseName, input.AzureEdition, input.DatabaseSizeInGB, bacpac.Value);
        }

        private List<StatusInfo> Status(string requestId)
        {
            Guid id;
            KeyValuePair<DateTime, Task> operation;
            lock (this.operations)
            {
                if (!Guid.TryParse(requestId, out id) || !this.operations.TryGetValue(id, out operation))
                {
                    return new List<StatusInfo>();
                }
            }

            var status = new StatusInfo();
            double percent = Math.Floor((DateTime.UtcNow - operation.Key).TotalSeconds * 100 / OperationSeconds);
            if (operation.Value.IsFaulted)
            {
                status.Status = "Failed";
                status.ErrorMessage = operation.Value.Exception.InnerException.Message;
            }
            else if (percent < 100 || !operation.Value.IsCompleted)
            {
                status.Status = string.Format("Running, Progress = {0}%", Math.Min(percent, 99));
            }
            else
            {
                status.Status = "Completed";
            }

            return new List<StatusInfo> { status };
        }

        private void Handle(HttpListenerContext context)
        {
            object result = null;
            try
            {
                switch (context.Request.Url.Segments.Last())
                {
                    case "Test":
                        result = 1;
                        break;
                    case "Export":
                        var exportInput = (ExportInput)new DataContractSerializer(typeof(ExportInput)).ReadObject(context.Request.InputStream);
                        result = this.Begin(exportInput.ConnectionInfo, () => this.Export(exportInput));
                        break;
                    case "Import":
                        var importInput = (ImportInput)new DataContractSerializer(typeof(ImportInput)).ReadObject(context.Request.InputStream);
                        result = this.Begin(importInput.ConnectionInfo, () => this.Import(importInput));
                        break;
                    case "Status":
                        result = this.Status(context.Request.QueryString["reqId"]);
                        break;
                    default:
                        context.Response.StatusCode = 404;
                        break;
                }

                if (result != null)
                {
                    context.Response.ContentType = "application/xml";
                    new DataContractSerializer(result.GetType()).WriteObject(context.Response.OutputStream, result);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Import/Export request {0} failed: {1}", context.Request.Url, ex);
                context.Response.StatusCode = 400;
            }

            context.Response.Close();
        }
    }
}
