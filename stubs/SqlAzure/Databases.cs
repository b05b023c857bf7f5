// Part of the SQL Azure stand-in (see Program.cs): the servers and databases it keeps in memory,
// and the statements of the execution tool's SqlAzureAdapter run against them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlAzure
{
    public class SqlError : Exception
    {
        public SqlError(int number, byte errorClass, string message)
            : base(message)
        {
            this.Number = number;
            this.Class = errorClass;
        }

        public byte Class { get; private set; }

        public int Number { get; private set; }
    }

    public class Database
    {
        public DateTime CopyStartedUtc { get; set; }

        public Database CopySource { get; set; }

        public string Contents { get; set; }

        public string Edition { get; set; }

        public int Id { get; set; }

        public int MaxSizeInGb { get; set; }

        public string Name { get; set; }

        public string State
        {
            get { return this.PercentComplete() < 100 ? "COPYING" : "ONLINE"; }
        }

        public float PercentComplete()
        {
            if (this.CopySource == null)
            {
                return 100;
            }

            double percent = (DateTime.UtcNow - this.CopyStartedUtc).TotalSeconds * 100 / Databases.CopySeconds;
            if (percent < 100)
            {
                return (float)Math.Round(percent, 2);
            }

            // The copy is done: it takes the source's edition, size and contents.
            this.Edition = this.CopySource.Edition;
            this.MaxSizeInGb = this.CopySource.MaxSizeInGb;
            this.Contents = this.CopySource.Contents;
            this.CopySource = null;
            return 100;
        }
    }

    /// <summary>
    /// Every server name has its own set of databases, master among them.
    /// </summary>
    public static class Databases
    {
        public const double CopySeconds = 4;

        private const string Name = @"\[(?<{0}>(?:[^\]]|\]\])*)\]";
        private const string Literal = @"'(?<{0}>(?:[^']|'')*)'";

        private static readonly Dictionary<string, Dictionary<string, Database>> Servers =
            new Dictionary<string, Dictionary<string, Database>>(StringComparer.OrdinalIgnoreCase);

        private static int nextId = 1;

        public static Database Create(string server, string name, string edition, int maxSizeInGb, string contents)
        {
            lock (Servers)
            {
                Dictionary<string, Database> databases = Get(server);
                if (databases.ContainsKey(name))
                {
                    throw new SqlError(1801, 16, string.Format("Database '{0}' already exists. Choose a different database name.", name));
                }

                var database = new Database { Id = nextId++, Name = name, Edition = edition, MaxSizeInGb = maxSizeInGb, Contents = contents };
                databases.Add(name, database);
                return database;
            }
        }

        public static Database Find(string server, string name)
        {
            lock (Servers)
            {
                Database database;
                return Get(server).TryGetValue(name, out database) ? database : null;
            }
        }

        /// <summary>
        /// Runs a batch connected to the named database; returns its result set (column names and
        /// rows), or null for a statement that returns none.
        /// </summary>
        public static Table Execute(string server, string connectedDatabase, string sql)
        {
            lock (Servers)
            {
                Dictionary<string, Database> databases = Get(server);
                Database connected = Find(server, connectedDatabase);
                if (connected == null)
                {
                    throw new SqlError(911, 16, string.Format("Database '{0}' does not exist. Make sure that the name is entered correctly.", connectedDatabase));
                }

                string text = sql.Trim();
                Match match;
                if ((match = Matches(text, @"^select database_id, name, state_desc from sys\.databases(?: where name = " + string.Format(Literal, "name") + ")?$")).Success)
                {
                    var table = new Table("database_id:int", "name:nvarchar", "state_desc:nvarchar");
                    string name = match.Groups["name"].Success ? Unquote(match, "name", "'") : null;
                    foreach (Database database in databases.Values.Where(d => name == null || string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)))
                    {
                        table.Rows.Add(new object[] { database.Id, database.Name, database.State });
                    }

                    return table;
                }

                if ((match = Matches(text, @"DATABASEPROPERTYEX\(" + string.Format(Literal, "name") + @", 'Edition'\).*from sys\.dm_db_partition_stats")).Success)
                {
                    Database database = Find(server, Unquote(match, "name", "'"));
                    var table = new Table("Edition:nvarchar", "MaxSizeInBytes:bigint", "ActualSizeInMb:int");
                    table.Rows.Add(new object[]
                    {
                        database == null ? null : database.Edition,
                        database == null ? null : (object)(database.MaxSizeInGb * 1024L * 1024L * 1024L),
                        (connected.Contents ?? string.Empty).Length * 2 / (1024 * 1024)
                    });
                    return table;
                }

                if ((match = Matches(text, @"^select database_id, percent_complete, error_code, error_desc from sys\.dm_database_copies where database_id = (?<id>\d+)$")).Success)
                {
                    var table = new Table("database_id:int", "percent_complete:real", "error_code:int", "error_desc:nvarchar");
                    int id = int.Parse(match.Groups["id"].Value);
                    foreach (Database database in databases.Values.Where(d => d.Id == id && d.PercentComplete() < 100))
                    {
                        table.Rows.Add(new object[] { database.Id, database.PercentComplete(), null, null });
                    }

                    return table;
                }

                if ((match = Matches(text, "^CREATE DATABASE " + string.Format(Name, "target") + " AS COPY OF " + string.Format(Name, "source") + "$")).Success)
                {
                    Database source = Existing(databases, Unquote(match, "source", "]"));
                    Database copy = Create(server, Unquote(match, "target", "]"), source.Edition, source.MaxSizeInGb, null);
                    copy.CopySource = source;
                    copy.CopyStartedUtc = DateTime.UtcNow;
                    return null;
                }

                if ((match = Matches(text, "^drop DATABASE " + string.Format(Name, "name") + "$")).Success)
                {
                    string name = Unquote(match, "name", "]");
                    if (!databases.ContainsKey(name) || name.Equals("master", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new SqlError(3701, 11, string.Format("Cannot drop the database '{0}', because it does not exist or you do not have permission.", name));
                    }

                    databases.Remove(name);
                    return null;
                }

                if ((match = Matches(text, "^ALTER DATABASE " + string.Format(Name, "old") + " MODIFY NAME = " + string.Format(Name, "new") + "$")).Success)
                {
                    Database database = Existing(databases, Unquote(match, "old", "]"));
                    string newName = Unquote(match, "new", "]");
                    if (databases.ContainsKey(newName))
                    {
                        throw new SqlError(1801, 16, string.Format("Database '{0}' already exists. Choose a different database name.", newName));
                    }

                    databases.Remove(database.Name);
                    database.Name = newName;
                    databases.Add(newName, database);
                    return null;
                }

                throw new SqlError(40000, 16, "The SQL Azure stand-in does not run this statement: " + text);
            }
        }

        private static Database Existing(Dictionary<string, Database> databases, string name)
        {
            Database database;
            if (!databases.TryGetValue(name, out database))
            {
                throw new SqlError(911, 16, string.Format("Database '{0}' does not exist. Make sure that the name is entered correctly.", name));
            }

            return database;
        }

        private static Dictionary<string, Database> Get(string server)
        {
            Dictionary<string, Database> databases;
            if (!Servers.TryGetValue(server, out databases))
            {
                databases = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase);
                databases.Add("master", new Database { Id = nextId++, Name = "master", Edition = "Web", MaxSizeInGb = 1 });
                Servers.Add(server, databases);
            }

            return databases;
        }

        private static Match Matches(string text, string pattern)
        {
            return Regex.Match(text, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        private static string Unquote(Match match, string group, string quote)
        {
            return match.Groups[group].Value.Replace(quote + quote, quote);
        }
    }

    public class Table
    {
        public Table(params string[] columns)
        {
            this.Columns = columns;
            this.Rows = new List<object[]>();
        }

        /// <summary>
        /// Each column as "name:type", the type being int, bigint, real or nvarchar.
        /// </summary>
        public string[] Columns { get; private set; }

        public List<object[]> Rows { get; private set; }
    }
}
