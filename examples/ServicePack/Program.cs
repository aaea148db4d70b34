/*
 * Runs one service pack from the command line. It signs the user in, reads the first entry of
 * ServicePack.xml in the package folder and records a run to get its id. It then applies every
 * other file of that folder in ordinal name order: .sql files run as scripts, and the rest are
 * copied into the target folder. A failing file is logged and printed, the loop goes on, and the
 * printed status comes from AtualizarStatusProcesso once every file has been tried.
 */
using System;
using System.IO;
using System.Linq;
using Beltaro.NewServicePack.Classes;

// ServicePack <server> <login> <password> <database> <package folder> <target folder>: one service
// pack run, recorded in LxProcessoSP and logged in FilesDel.log in the temp folder.
class Program
{
    const string Descriptor = "ServicePack.xml";

    static int Main(string[] args)
    {
        // Fewer than six arguments print the usage and exit with 1, and arguments past the sixth
        // are ignored.
        if (args.Length < 6)
        {
            Console.WriteLine("usage: ServicePack.exe <server> <login> <password> <database> <package folder> <target folder>");
            return 1;
        }
        var log = new clsLogger(true);
        var user = new User();
        user.GetUser(args[0], args[1], args[2], args[3]);
        log.Info("Signed in as " + user.Login + " on " + user.DataSource + "/" + user.DataBase);

        // First throws when the descriptor yields no entry, so the program stops before any run is
        // recorded.
        var sp = clsServicePack.GetServicePack(Path.Combine(args[4], Descriptor)).First();
        var functions = new clsFunctionsSP();
        int intId = functions.InserirLxProcessoSP(sp.SP, user.Login, "", Convert.ToInt32(sp.VersaoSP), Convert.ToInt32(sp.BuildSP), user.ConnectionString, sp.VersaoSP, Environment.UserName);
        log.Info("Run " + intId + " of " + sp.SPCompleto);

        // Ordinal order compares character codes, so "B.sql" runs before "a.sql" and "10.sql"
        // before "2.sql".
        foreach (var arquivo in new DirectoryInfo(args[4]).GetFiles().OrderBy(f => f.Name, StringComparer.Ordinal))
        {
            if (arquivo.Name == Descriptor || arquivo.Name == "PastaDestino.xml")
                continue;
            try
            {
                if (arquivo.Extension.Equals(".sql", StringComparison.OrdinalIgnoreCase))
                    functions.ExecSql(arquivo, intId, 1, user.ConnectionString, sp.VersaoSP);
                else
                    functions.CopiarArquivo(arquivo, args[5], intId, 2, user.ConnectionString, sp.VersaoSP);
                log.Info(arquivo.Name + " done");
            }
            catch (Exception ex)
            {
                log.Error(arquivo.Name + ": " + ex.Message);
                Console.WriteLine(arquivo.Name + " failed: " + ex.Message);
            }
        }

        int intStatus = functions.AtualizarStatusProcesso(user.ConnectionString, intId);
        log.Info("Run " + intId + " ended with status " + intStatus);
        Console.WriteLine("Run " + intId + " of " + sp.SP + ": status " + intStatus);
        // The exit code is 0 even when files failed, so the outcome is only in the printed status.
        return 0;
    }
}
