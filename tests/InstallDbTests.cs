/*
 * xUnit tests that run InstallDb against a local process answering TDS and then check what it left
 * on disk. StandIns is built once and shared by every InstallDbTests test: it starts SqlServer.exe
 * on a free loopback port in a temporary folder and makes stubs the process-wide current
 * directory. Each test instance copies stubs/site into its own uniquely named folder under that
 * temporary folder. Install then passes the server, login, password and site folder as context
 * parameters. The tests compare restored .mdf copies with the site's backups, read
 * aspnet_regiis.log under stubs, and read web.config connection strings.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using Xunit;

namespace ObsaZa.DBInstall.Tests
{
    // Starts the SQL Server stand-in on a free loopback port in a fresh working folder that also
    // holds the tests' sites and is removed at the end, and runs the tests from stubs/ so that
    // Install finds the aspnet_regiis stand-in.
    public class StandIns : IDisposable
    {
        public readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        public readonly string Data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        public readonly string Server;
        private readonly Process sqlServer;

        public StandIns()
        {
            // Port 0 makes the OS choose a free port, and the listener is stopped so the child
            // process can bind that same number.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Directory.CreateDirectory(Data);
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlServer.exe");
            // The password holds ';' and '=', which the web.config check below expects to be
            // quoted.
            sqlServer = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + port + " installer s3;cr=t")
            {
                WorkingDirectory = Data,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // Blocks until the server prints its listening line, so no test connects before it
            // accepts.
            sqlServer.StandardOutput.ReadLine();
            // "host,port" is how SqlClient names a TCP port.
            Server = "127.0.0.1," + port;
            Directory.SetCurrentDirectory(Stubs);
        }

        public void Dispose()
        {
            // The server runs in Data and writes .mdf copies there, so it is stopped first.
            sqlServer.Kill();
            Directory.Delete(Data, true);
        }
    }

    public class InstallDbTests : IClassFixture<StandIns>
    {
        private readonly StandIns standIns;
        // The parent's quote must be doubled in RESTORE, the name's space quoted.
        private readonly string site;

        public InstallDbTests(StandIns standIns)
        {
            this.standIns = standIns;
            // For example <Data>/o'za/a 3f…, with a fresh GUID for each test instance so that
            // tests never share a site.
            site = Path.Combine(standIns.Data, "o'za", "a " + Guid.NewGuid().ToString("N"));
            string source = Path.Combine(standIns.Stubs, "site");
            // File.Copy creates no folders, so the copy below only works for files at the site's
            // top level or in DataBase.
            Directory.CreateDirectory(Path.Combine(site, "DataBase"));
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // Maps stubs/site/DataBase/ObsaZa to <site>/DataBase/ObsaZa.
                File.Copy(file, file.Replace(source, site));
            }
        }

        private void Install()
        {
            InstallDb installer = new InstallDb();
            installer.Context = new InstallContext();
            installer.Context.Parameters["server"] = standIns.Server;
            installer.Context.Parameters["user"] = "installer";
            installer.Context.Parameters["pwd"] = "s3;cr=t";
            // MissingWebConfigStopsTheInstall expects site + "//web.config" in the error, so it
            // depends on this trailing slash.
            installer.Context.Parameters["targetdir"] = site + "/";
            installer.Install(new Hashtable());
        }

        private string RegiisLog()
        {
            string log = Path.Combine(standIns.Stubs, "Microsoft.NET/Framework/v2.0.50727/aspnet_regiis.log");
            // Returns empty text when aspnet_regiis never ran, so DoesNotContain still passes.
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }

        [Fact]
        public void InstallRestoresRegistersAndPointsWebConfigAtTheDatabases()
        {
            Install();

            foreach (string name in new[] { "IxsatiaUsersandRoles", "IxsatiaOA", "ObsaZa" })
            {
                // Each backup has no extension in DataBase and must match Data/<name>.mdf byte for
                // byte, which is where RESTORE puts it.
                Assert.Equal(File.ReadAllBytes(Path.Combine(site, "DataBase", name)), File.ReadAllBytes(Path.Combine(standIns.Data, "Data", name + ".mdf")));
            }
            // The "\n" stops a longer site name with the same prefix from matching.
            Assert.Contains("W3SVC/1/ROOT/" + Path.GetFileName(site) + "\n", RegiisLog());
            XmlDocument web = new XmlDocument();
            web.Load(Path.Combine(site, "web.config"));
            string[] expected = { "LocalSqlServer", "IxsatiaUsersandRoles", "OASQLConnString1", "IxsatiaOA", "OASQLConnString3", "IxsatiaOA",
                "SQLConnString1", "ObsaZa", "SQLConnString3", "ObsaZa" };
            // Pairs of entry name and database, so i = 2 checks that OASQLConnString1 points at
            // IxsatiaOA.
            for (int i = 0; i < expected.Length; i += 2)
            {
                Assert.Equal("Server=" + standIns.Server + ";Database=" + expected[i + 1] + ";Uid=installer;Pwd=\"s3;cr=t\";",
                    web.SelectSingleNode("//add[@name='" + expected[i] + "']/@connectionString").Value);
            }
            // An entry that is not one of the site's databases must keep its original value.
            Assert.Equal("Server=reports;Database=Reports;Integrated Security=true;", web.SelectSingleNode("//add[@name='ReportServer']/@connectionString").Value);
        }

        [Fact]
        public void MissingWebConfigStopsTheInstall()
        {
            File.Delete(Path.Combine(site, "web.config"));

            InstallException error = Assert.Throws<InstallException>(() => Install());

            Assert.Contains(site + "//web.config", error.Message);
        }

        [Fact]
        public void MissingBackupStopsTheInstallBeforeRegiisAndWebConfig()
        {
            File.Delete(Path.Combine(site, "DataBase", "ObsaZa"));
            string webConfig = File.ReadAllText(Path.Combine(site, "web.config"));

            // The server answers the RESTORE with error 3201 at severity 16, which SqlClient
            // raises as SqlException.
            Assert.Throws<SqlException>(() => Install());

            Assert.Equal(webConfig, File.ReadAllText(Path.Combine(site, "web.config")));
            // The log file is shared by all tests and never removed, but the GUID in the site name
            // keeps other tests' entries from matching.
            Assert.DoesNotContain(Path.GetFileName(site), RegiisLog());
        }
    }
}
