/*
 * Parses arguments such as /server=name into InstallDb's context parameters, skipping each
 * argument's first character, then runs Install with an empty saved state; an argument without '='
 * throws.
 */
using System.Collections;
using System.Configuration.Install;
using ObsaZa.DBInstall;

// The setup host's part: see the README's Start.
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
