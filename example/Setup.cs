using System.Collections;
using System.Configuration.Install;
using ObsaZa.DBInstall;

// Does the setup host's part: hands each /name=value argument to InstallDb under name and runs
// Install. A failed install ends the process with its exception.
static class Setup
{
    static void Main(string[] args)
    {
        InstallDb installer = new InstallDb();
        installer.Context = new InstallContext();
        foreach (string arg in args)
        {
            int equals = arg.IndexOf('=');
            installer.Context.Parameters[arg.Substring(1, equals - 1)] = arg.Substring(equals + 1);
        }
        installer.Install(new Hashtable());
    }
}
