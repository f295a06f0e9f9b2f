/*
 * Runs as a setup installer action: it restores three SQL Server databases from backup files under
 * the install folder, registers ASP.NET script maps for that folder with aspnet_regiis, then
 * points the folder's web.config connection strings at the restored databases. Install drives
 * these steps in that order, reading server, user, pwd and targetdir from the installer context.
 * ExecuteSql carries each RESTORE, and WriteWebConfig reuses the server, credentials and database
 * names that Install stored in the fields. Any failure throws out of Install, so base.Install is
 * reached only when every step succeeded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Diagnostics;
using System.Data.SqlClient;
using System.Xml;

namespace ObsaZa.DBInstall
{
    [RunInstaller(true)]
    public partial class InstallDb : Installer
    {
        /// <summary>
        /// Set by Install and read later by WriteWebConfig, so WriteWebConfig only gives usable
        /// connection strings after Install has filled these.
        /// </summary>
        private string dbserver;
        private string dbname1;
        private string dbname2;
        private string dbname3;
        private string user;
        private string pwd;

        public InstallDb()
        {
            InitializeComponent();
        }

        public override void Install(System.Collections.IDictionary stateSaver)
        {
            dbserver= Context.Parameters["server"].ToString();
            dbname1= "IxsatiaUsersandRoles";
            dbname2 ="IxsatiaOA";
            dbname3 ="ObsaZa";
            user= Context.Parameters["user"].ToString();
            pwd= Context.Parameters["pwd"].ToString();

                // Doubling single quotes keeps the path inside the N'...' literal of the RESTORE
                // statements. Backup names are appended straight after it, so the path needs a
                // trailing separator to reach its DataBase subfolder.
                string targetDir = (Context.Parameters["targetdir"] ?? "").Replace("'", "''");

                // No database is named here; ExecuteSql switches to master before each restore.
                string connStr = new SqlConnectionStringBuilder { DataSource = dbserver, UserID = user, Password = pwd, PacketSize = 4096 }.ConnectionString;

                // REPLACE overwrites an existing database of the same name; STATS = 10 reports
                // progress every ten percent.
                string sql = "RESTORE DATABASE [" + dbname1 + "] FROM  DISK = N'" + targetDir + "DataBase\\IxsatiaUsersandRoles' WITH  FILE = 1,  NOUNLOAD,  REPLACE,  STATS = 10";

                this.ExecuteSql(connStr, "master", sql);

                connStr = new SqlConnectionStringBuilder { DataSource = dbserver, UserID = user, Password = pwd, PacketSize = 4096 }.ConnectionString;

                sql = "RESTORE DATABASE [" + dbname2 + "] FROM  DISK = N'" + targetDir + "DataBase\\IxsatiaOA' WITH  FILE = 1,  NOUNLOAD,  REPLACE,  STATS = 10";

                this.ExecuteSql(connStr, "master", sql);

                connStr = new SqlConnectionStringBuilder { DataSource = dbserver, UserID = user, Password = pwd, PacketSize = 4096 }.ConnectionString;

                sql = "RESTORE DATABASE [" + dbname3 + "] FROM  DISK = N'" + targetDir + "DataBase\\ObsaZa' WITH  FILE = 1,  NOUNLOAD,  REPLACE,  STATS = 10";

                this.ExecuteSql(connStr, "master", sql);


                DirectoryInfo dr = new DirectoryInfo(Context.Parameters["targetdir"]);

                // The last segment of the install folder is used as the virtual directory name
                // under IIS site 1.
                string path = dr.Name;
                // Builds the .NET 2.0 folder from the system folder, e.g. C:\Windows\system32
                // becomes C:\WINDOWS\ and then
                // C:\WINDOWS\Microsoft.NET\Framework\v2.0.50727\aspnet_regiis.exe.
                string exePath = Environment.GetFolderPath(Environment.SpecialFolder.System).ToUpper().Replace("SYSTEM32", "") + "Microsoft.NET\\Framework\\v2.0.50727\\aspnet_regiis.exe";
                Process pro = new Process();

                pro.StartInfo.FileName = exePath;
                pro.StartInfo.Arguments = "-s \"W3SVC/1/ROOT/" + path + "\"";
                pro.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                pro.Start();
                pro.WaitForExit();
                // A nonzero exit aborts the install before web.config is touched; the message
                // carries the command line that failed.
                if (pro.ExitCode != 0) throw new InstallException(exePath + " " + pro.StartInfo.Arguments);

                this.WriteWebConfig();

                base.Install(stateSaver);           

            
        }

        /// <summary>
        /// The command runs from master so no restore targets the connection's own database; errors
        /// from ExecuteNonQuery propagate after the connection is closed.
        /// </summary>
        private void ExecuteSql(string connStr,string DatabaseName,string Sql)
        {
            SqlConnection conn = new SqlConnection(connStr);
            SqlCommand cmd = new SqlCommand(Sql,conn);
            conn.Open();
            conn.ChangeDatabase(DatabaseName);
            try
            {
                cmd.ExecuteNonQuery();
            }
            finally
            {
                conn.Close();
            }
        }

        private void WriteWebConfig()
        {
            FileInfo f = new FileInfo(Context.Parameters["targetdir"] + "/web.config");

            if (!f.Exists)
            {
                throw new InstallException("缺少配置文件 :" + Context.Parameters["targetdir"] + "/web.config");
            }
            XmlDocument web = new XmlDocument();
            web.Load(f.FullName);
            // The builder yields "Uid=...;Pwd=..." and quotes any value that needs it, e.g.
            // Uid=sa;Pwd=x.
            string login = new System.Data.Common.DbConnectionStringBuilder { { "Uid", user }, { "Pwd", pwd } }.ConnectionString;

            // Only add elements are matched; other child nodes such as comments, and entries with
            // other names, are left unchanged.
            foreach (XmlNode cs in web["configuration"]["connectionStrings"])
            {
                if (cs.Name == "add")
                {
                    if (cs.Attributes.GetNamedItem("name").Value == "LocalSqlServer")
                    {
                        // With server db01 this gives
                        // Server=db01;Database=IxsatiaUsersandRoles;Uid=sa;Pwd=x; and the OA and
                        // SQL entries below differ only in the database.
                        cs.Attributes.GetNamedItem("connectionString").Value = string.Format("Server={0};Database={1};{2};", dbserver, dbname1, login);
                    }

                    if (cs.Attributes.GetNamedItem("name").Value == "OASQLConnString1")
                    {
                        cs.Attributes.GetNamedItem("connectionString").Value = string.Format("Server={0};Database={1};{2};", dbserver, dbname2, login);
                    }

                    if (cs.Attributes.GetNamedItem("name").Value == "OASQLConnString3")
                    {
                        cs.Attributes.GetNamedItem("connectionString").Value = string.Format("Server={0};Database={1};{2};", dbserver, dbname2, login);
                    }

                    if (cs.Attributes.GetNamedItem("name").Value == "SQLConnString1")
                    {
                        cs.Attributes.GetNamedItem("connectionString").Value = string.Format("Server={0};Database={1};{2};", dbserver, dbname3, login);
                    }

                    if (cs.Attributes.GetNamedItem("name").Value == "SQLConnString3")
                    {
                        cs.Attributes.GetNamedItem("connectionString").Value = string.Format("Server={0};Database={1};{2};", dbserver, dbname3, login);
                    }
                }
            }

            web.Save(f.FullName);
        }
    }
}
