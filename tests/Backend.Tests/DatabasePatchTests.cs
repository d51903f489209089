using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Serialization;
using DORTAVO.Data;
using DORTAVO.DbPatch.IO;
using DORTAVO.DbPatch.Support;
using DORTAVO.Installer;
using DORTAVO.Security.Cryptography;
using DORTAVO.Xml.Serialization;
using Mono.Data.Sqlite;
using Xunit;

namespace Backend.Tests
{
    /// <summary>The PMC and SQL Server stand-ins (stubs/), running for the database-patch tests.</summary>
    public sealed class StandIns : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "standins" + Guid.NewGuid().ToString("N"));
        public readonly int SqlPort = FreePort();
        private readonly Process pmc;
        private readonly Process sql;

        public StandIns()
        {
            Directory.CreateDirectory(Folder);
            string portFile = Path.Combine(Programs.PortFolder, "RemotePort.bl");
            File.Delete(portFile);
            int pmcPort = FreePort();
            pmc = Programs.Start(Programs.Built("stubs/PmcStandIn", "PmcStandIn.exe"), pmcPort + " \"" + Folder + "\"");
            sql = Programs.Start(Programs.Built("stubs/SqlServerStandIn", "SqlServerStandIn.exe"), SqlPort + " \"" + Database + "\"");
            Programs.WaitFor(() => File.Exists(portFile) && File.ReadAllText(portFile).Trim() == pmcPort.ToString(), "the PMC port file");
            Programs.WaitFor(() => Listens(SqlPort), "the SQL Server stand-in");
        }

        public string Database { get { return Path.Combine(Folder, "local.db"); } }

        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static bool Listens(int port)
        {
            try
            {
                new TcpClient("127.0.0.1", port).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            pmc.Kill();
            sql.Kill();
            pmc.WaitForExit();
            sql.WaitForExit();
            File.Delete(Path.Combine(Programs.PortFolder, "RemotePort.bl"));
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// 008's local database patch, end to end: Setup.exe under the display with SetupLogic_Core,
    /// the PMC stand-in handing out the login data and the SQL Server stand-in in front of SQLite.
    /// </summary>
    public class DatabasePatchTests : IClassFixture<StandIns>
    {
        private const string Ticket = "T1", CompanyCode = "C2", CompanyName = "N3";
        private readonly StandIns standIns;

        public DatabasePatchTests(StandIns standIns)
        {
            this.standIns = standIns;
        }

        /// <summary>A package with D entries, and the token the PMC stand-in gives for its product.</summary>
        private Package DatabasePackage(string productCode, LocalDBEncryptionInfo[] keys, params string[] databaseFiles)
        {
            Package package = new Package("Setup");
            package.Header.ProductCode = productCode;
            package.Header.ServiceCode = "S01";
            package.Files(Array.ConvertAll(databaseFiles, file => Package.Entry(file, "D")));
            string connection = "Server=127.0.0.1," + standIns.SqlPort + ";User ID=sa;Password=x;Encrypt=false";
            LocalConnectionInfo info = new LocalConnectionInfo("local", LocalCryptoSecurity.Encrypt(connection, Ticket + CompanyCode + CompanyName), "1", "local", "S01", keys);
            LocalAccessToken token = new LocalAccessToken(true, Ticket, new LocalCompanyInfo { CompanyCode = CompanyCode, CompanyName = CompanyName },
                new LocalProductInfo(productCode, "Sample", "", new[] { new LocalRemoteServiceInfo("local", "127.0.0.1", 0, "tcp", "local", "S01", false, new[] { info }) }, new LocalRoleInfo[0], new LocalSoftwareInfo[0]));
            using (FileStream stream = File.Create(Path.Combine(standIns.Folder, productCode + ".xml")))
            {
                new XmlSerializer(typeof(LocalAccessToken)).Serialize(stream, token);
            }
            return package;
        }

        /// <summary>Writes the encrypted schema file of a table with an int key and two text columns.</summary>
        private static void PutSchema(Package package, string table, string key, string first, string second, bool secondEncrypted)
        {
            PutSchema(package, table, Column(0, key, "Int32", true), Column(1, first, "String"), Column(2, second, "String", false, secondEncrypted));
        }

        private static ColumnSchema Column(int index, string name, string type, bool primaryKey = false, bool encrypted = false)
        {
            return new ColumnSchema { m_columnIndex = index, m_columnID = "[" + name + "]", m_columnName = name, m_columntype = type, m_isPrimaryKey = primaryKey, m_isEncrypted = encrypted };
        }

        private static void PutSchema(Package package, string table, params ColumnSchema[] columns)
        {
            TableSchema schema = new TableSchema(table, table, new List<ColumnSchema>(columns));
            TableSchema.Serialize(out MemoryStream stream, schema);
            Directory.CreateDirectory(Path.Combine(package.Root, table));
            File.WriteAllBytes(Path.Combine(package.Root, table, table + ".bl"), TableSchemaCryptoSecurity.Encrypt(stream.ToArray(), "DBパッチ用テーブルスキーマ"));
        }

        private List<string> Rows(string table)
        {
            List<string> rows = new List<string>();
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + standIns.Database))
            {
                connection.Open();
                using (SqliteCommand command = new SqliteCommand("SELECT * FROM [" + table + "] ORDER BY 1", connection))
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read()) { rows.Add(reader[0] + "|" + reader[1] + "|" + (reader[2] is byte[] bytes ? Encoding.Unicode.GetString(bytes) : reader[2])); }
                }
            }
            return rows;
        }

        [Fact]
        public void ScriptsSchemaAndCsvFilesArePatchedIntoTheDatabase()
        {
            using (Package package = DatabasePackage("DB1", new LocalDBEncryptionInfo[0], "\\InitialScript\\init.sql", "\\Customer\\Customer.bl", "\\Customer\\Del\\del.csv", "\\Customer\\Add\\add.csv", "\\EndScript\\end.sql"))
            {
                Package.Put(package.Root, "InitialScript/init.sql",
                    "CREATE TABLE [Customer] ([Code] int PRIMARY KEY, [Name] nvarchar(50), [Note] nvarchar(50))\r\nGO\r\n" +
                    "INSERT INTO [Customer] VALUES (1, 'first', 'a');\r\nINSERT INTO [Customer] VALUES (2, 'second', 'b');\r\nINSERT INTO [Customer] VALUES (3, 'third', 'c');\r\nGO\r\n");
                PutSchema(package, "Customer", "Code", "Name", "Note", false);
                Package.Put(package.Root, "Customer/Del/del.csv", "2\r\n");
                Package.Put(package.Root, "Customer/Add/add.csv", "4,\"Smith, John\",new\r\n3,third,changed\r\n");
                Package.Put(package.Root, "EndScript/end.sql", "UPDATE [Customer] SET [Note] = 'end' WHERE [Code] = 1\r\n");
                Process core = Programs.StartSetupLogicCore();

                Assert.Equal(0, package.Run());

                Assert.Equal(new[] { "1|first|end", "3|third|changed", "4|Smith, John|new" }, Rows("Customer"));
                Assert.Equal(0, package.Value("", "ErrorCode"));
                Assert.True(core.WaitForExit(30000));
            }
        }

        [Fact]
        public void EncryptedColumnsAreWrittenWithTheTablesKey()
        {
            string password = Ticket + CompanyCode + CompanyName;
            LocalDBEncryptionInfo key = new LocalDBEncryptionInfo("Card", LocalCryptoSecurity.Encrypt("CardKey", password), LocalCryptoSecurity.Encrypt("k'ey", password));
            using (Package package = DatabasePackage("DB3", new[] { key }, "\\InitialScript\\init.sql", "\\Card\\Card.bl", "\\Card\\Add\\a.csv"))
            {
                Package.Put(package.Root, "InitialScript/init.sql", "CREATE TABLE Card (Id int PRIMARY KEY, Holder nvarchar(40), Number varbinary(256))\r\nGO\r\nINSERT INTO Card VALUES (2, 'old', NULL)\r\nGO\r\n");
                PutSchema(package, "Card", "Id", "Holder", "Number", true);
                Package.Put(package.Root, "Card/Add/a.csv", "1,Ann,4111-1111\r\n2,Bob,5500-0000\r\n");
                Process core = Programs.StartSetupLogicCore();

                Assert.Equal(0, package.Run());

                Assert.Equal(0, package.Value("", "ErrorCode"));
                List<string> rows = Rows("Card");
                Assert.Equal(new[] { "1|Ann|", "2|Bob|" }, rows.ConvertAll(row => row.Substring(0, 6)));
                Assert.All(rows, row => Assert.True(row.Length > 6 && !row.EndsWith("-1111") && !row.EndsWith("-0000"), row));
                Assert.True(core.WaitForExit(30000));
            }
        }

        [Fact]
        public void BlankNumbersBecomeNullAndKeyOnlyRowsThatExistAreKept()
        {
            using (Package package = DatabasePackage("DB4", new LocalDBEncryptionInfo[0], "\\InitialScript\\init.sql", "\\Stock\\Stock.bl", "\\Stock\\Add\\a.csv", "\\Tag\\Tag.bl", "\\Tag\\Add\\a.csv"))
            {
                Package.Put(package.Root, "InitialScript/init.sql", "CREATE TABLE Stock (Id int PRIMARY KEY, Name nvarchar(20), Qty int)\r\nGO\r\n" +
                    "CREATE TABLE Tag (Id int, Name nvarchar(20), Kind nvarchar(20), PRIMARY KEY (Id, Name, Kind))\r\nGO\r\nINSERT INTO Tag VALUES (1, 'a', 'x')\r\nGO\r\n");
                PutSchema(package, "Stock", Column(0, "Id", "Int32", true), Column(1, "Name", "String"), Column(2, "Qty", "Int32"));
                PutSchema(package, "Tag", Column(0, "Id", "Int32", true), Column(1, "Name", "String", true), Column(2, "Kind", "String", true));
                Package.Put(package.Root, "Stock/Add/a.csv", "1,apple,\r\n2,pear,3\r\n");
                Package.Put(package.Root, "Tag/Add/a.csv", "1,a,x\r\n2,b,y\r\n");
                Process core = Programs.StartSetupLogicCore();

                Assert.Equal(0, package.Run());

                Assert.Equal(0, package.Value("", "ErrorCode"));
                Assert.Equal(new[] { "1|apple|", "2|pear|3" }, Rows("Stock"));
                Assert.Equal(new[] { "1|a|x", "2|b|y" }, Rows("Tag"));
                Assert.True(core.WaitForExit(30000));
            }
        }

        [Fact]
        public void EncryptedColumnsWithoutAKeyStopTheUpdate()
        {
            using (Package package = DatabasePackage("DB5", new LocalDBEncryptionInfo[0], "\\InitialScript\\init.sql", "\\Badge\\Badge.bl", "\\Badge\\Add\\a.csv"))
            {
                Package.Put(package.Root, "InitialScript/init.sql", "CREATE TABLE Badge (Id int PRIMARY KEY, Holder nvarchar(40), Number varbinary(256))\r\nGO\r\n");
                PutSchema(package, "Badge", "Id", "Holder", "Number", true);
                Package.Put(package.Root, "Badge/Add/a.csv", "1,Ann,4111-1111\r\n");
                Process core = Programs.StartSetupLogicCore();

                Assert.Equal(0, package.Run());

                Assert.Equal(InstallErrorCode.UNKNOWN, package.Value("", "ErrorCode"));
                Assert.Empty(Rows("Badge"));
                Assert.Null(package.Value("", "CurrentVersion"));
                Assert.True(core.WaitForExit(30000));
            }
        }

        [Fact]
        public void AFailingScriptStopsTheUpdateWithError103()
        {
            using (Package package = DatabasePackage("DB2", new LocalDBEncryptionInfo[0], "\\InitialScript\\init.sql"))
            {
                Package.Put(package.Target, "app.dll", "old");
                Package.Put(package.Root, "InitialScript/init.sql", "CREATE TABLE [Broken] ([Code] int)\r\nGO\r\nINSERT INTO [Nowhere] VALUES (1)\r\nGO\r\n");
                Process core = Programs.StartSetupLogicCore();

                Assert.Equal(0, package.Run());

                Assert.Equal(InstallErrorCode.SQL_STATEMENT_IMPORT_FAILED, package.Value("", "ErrorCode"));
                Assert.Contains("no such table: Nowhere", (string)package.Value("", "ErrorMessage"));
                Assert.Null(package.Value("", "CurrentVersion"));
                Assert.True(core.WaitForExit(30000));
            }
        }
    }

    /// <summary>The rules the database patch rests on, through 008's own readers and crypto.</summary>
    public class DatabasePatchRuleTests : IDisposable
    {
        private readonly string file = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(file);
        }

        private List<string> SqlBlocks(bool includeDelimiter)
        {
            File.WriteAllText(file, "SELECT 1\r\nGO -- not yet\r\ngo\r\n\r\nSELECT 2\r\nGO\r\nSELECT 3\r\n");
            using (DbPatchSqlReader reader = new DbPatchSqlReader("GO", includeDelimiter))
            {
                reader.Open(file);
                return new List<string>(reader);
            }
        }

        [Fact]
        public void SqlBlocksEndOnlyAtALineThatIsTheDelimiter()
        {
            Assert.Equal(new[] { "SELECT 1\r\nGO -- not yet\r\ngo\r\n\r\nSELECT 2", "SELECT 3" }, SqlBlocks(false));
            Assert.Equal(new[] { "SELECT 1\r\nGO -- not yet\r\ngo\r\n\r\nSELECT 2\r\nGO", "SELECT 3" }, SqlBlocks(true));
        }

        [Fact]
        public void CsvRecordsKeepQuotedLineBreaksAndCommas()
        {
            File.WriteAllText(file, "1,\"two\r\nlines\",x\r\n\r\n2,\"a \"\"quoted\"\" word, and more\",y\r\n");
            using (DbPatchCsvReader reader = new DbPatchCsvReader())
            {
                reader.Open(file);
                List<string[]> records = new List<string[]>(reader);

                Assert.Equal(2, records.Count);
                Assert.Equal(new[] { "1", "two\r\nlines", "x" }, records[0]);
                Assert.Equal(3, records[1].Length);
                Assert.Equal(new[] { "2", "y" }, new[] { records[1][0], records[1][2] });
                Assert.EndsWith(" word, and more", records[1][1]);
            }
        }

        [Fact]
        public void LocalCryptoSecurityGivesTheTextBack()
        {
            string encrypted = LocalCryptoSecurity.Encrypt("Server=db;Password=秘密", "T1C2N3");

            Assert.NotEqual("Server=db;Password=秘密", encrypted);
            Assert.Equal("Server=db;Password=秘密", LocalCryptoSecurity.Decrypt(encrypted, "T1C2N3"));
        }
    }
}
