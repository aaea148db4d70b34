/*
 * Covers the utility helpers that need no database. It turns objects into DataTables and relates
 * two of them, and trims a path down to its folder. It zips and unzips in plain, passworded,
 * target-folder and filtered forms. It also sets and searches registry keys under the current
 * user. Every test works in fresh temp folders or a random registry path, so runs leave each
 * other's data alone.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Win32;
using NewUtil.Classes;
using Xunit;

public class UtilTests
{
    /// <summary>
    /// Pai is nullable, so detail rows can point at a master Id while master rows leave it empty.
    /// </summary>
    class Item { public int Id { get; set; } public string Nome { get; set; } public int? Pai { get; set; } }

    [Fact]
    public void IEnumerableToDataTableAndRelation()
    {
        var data = new clsData();
        // With no name given, the table is called "Tabela". The int? property becomes an int
        // column, and a null value is stored as DBNull.
        var master = data.IEnumerableToDataTable(new[] { new Item { Id = 1, Nome = "a" }, new Item { Id = 2, Nome = "b" } });
        var details = data.IEnumerableToDataTable(new[] { new Item { Id = 10, Pai = 1 }, new Item { Id = 11, Pai = 1 } }, "Itens");

        Assert.Equal("Tabela", master.TableName);
        Assert.Equal(typeof(int), details.Columns["Pai"].DataType);
        Assert.Equal(DBNull.Value, master.Rows[0]["Pai"]);

        // The relation is named "Relacao" and runs from master Id to detail Pai. Both details have
        // Pai 1, so master row 1 has two children and row 2 has none.
        var set = data.GetDataSetRelation(master, details, "Id", "Pai");
        Assert.Equal(2, set.Tables[0].Rows[0].GetChildRows("Relacao").Length);
        Assert.Empty(set.Tables[0].Rows[1].GetChildRows("Relacao"));
        // A detail with Pai 9 has no master row. DataRelation enforces its foreign-key constraint
        // by default, so building the relation throws ArgumentException.
        Assert.Throws<ArgumentException>(() => data.GetDataSetRelation(data.IEnumerableToDataTable(new[] { new Item { Id = 1 } }),
            data.IEnumerableToDataTable(new[] { new Item { Id = 5, Pai = 9 } }, "Itens"), "Id", "Pai"));
    }

    [Fact]
    public void JustPathKeepsWhatIsBeforeTheLastBackslash()
    {
        var functions = new clsFunctions();
        // The input is trimmed first, then everything before the last backslash is kept, without
        // that backslash. A name with no backslash gives "".
        Assert.Equal(@"C:\pasta\sub", functions.JustPath(@" C:\pasta\sub\arquivo.zip "));
        Assert.Equal("", functions.JustPath("arquivo.zip"));
    }

    [Fact]
    public void ZipFilesAndUnZipFilesInTheirFourForms()
    {
        var functions = new clsFunctions();
        string source = Settings.NewFolder(), target = Settings.NewFolder();
        Directory.CreateDirectory(Path.Combine(source, "sub"));
        File.WriteAllText(Path.Combine(source, "a.txt"), "A");
        File.WriteAllText(Path.Combine(source, "sub", "b.sql"), "B");
        string plain = Path.Combine(target, "plain.zip"), secret = Path.Combine(target, "secret.zip");

        // An empty password produces an unencrypted archive.
        functions.ZipFiles(source, plain, "");
        functions.ZipFiles(source, secret, "senha");

        // With only the archive path, the files land beside the archive in target, keeping the sub
        // folder.
        functions.UnZipFiles(plain.Replace('/', '\\'));
        Assert.Equal("B", File.ReadAllText(Path.Combine(target, "sub", "b.sql")));
        functions.UnZipFiles(plain, Path.Combine(target, "1"));
        Assert.Equal("A", File.ReadAllText(Path.Combine(target, "1", "a.txt")));
        functions.UnZipFiles(secret, Path.Combine(target, "2"), "senha");
        Assert.Equal("B", File.ReadAllText(Path.Combine(target, "2", "sub", "b.sql")));
        // This form takes a file-name regex and an empty password. Only b.sql matches \.sql$, so
        // a.txt is not extracted.
        functions.UnZipFiles(plain, Path.Combine(target, "3"), @"\.sql$", "");
        Assert.Equal(new[] { "b.sql" }, Directory.GetFiles(Path.Combine(target, "3"), "*", SearchOption.AllDirectories).Select(Path.GetFileName));

        // Opening the passworded archive without its password throws ZipException.
        Assert.Throws<ZipException>(() => functions.UnZipFiles(secret, Path.Combine(target, "4")));
    }

    [Fact]
    public void RegistryKeysAreSetReadAndFound()
    {
        string path = @"Software\LxTeste\" + Guid.NewGuid().ToString("N");
        clsRegistryEditor.SetRegistryKey(Registry.CurrentUser, path, "Pasta", "C:\\Linx");
        clsRegistryEditor.SetRegistryKey(Registry.CurrentUser, path + @"\Uninstall\{1}", "DisplayName", "Beltaro ERP");
        clsRegistryEditor.SetRegistryKey(Registry.CurrentUser, path + @"\Uninstall\{1}", "DisplayVersion", "7.2");

        Assert.Equal("C:\\Linx", clsRegistryEditor.GetRegistryKey(Registry.CurrentUser, path, "Pasta"));
        // Searches the subkeys of Uninstall for a DisplayName matching "ERP" and returns that
        // subkey's DisplayVersion. The match is case-sensitive, so "erp" returns "".
        Assert.Equal("7.2", clsRegistryEditor.CheckRegistryKey(Registry.CurrentUser, path + @"\Uninstall", "ERP"));
        Assert.Equal("", clsRegistryEditor.CheckRegistryKey(Registry.CurrentUser, path + @"\Uninstall", "erp"));
        Assert.Throws<NullReferenceException>(() => clsRegistryEditor.GetRegistryKey(Registry.CurrentUser, path, "Nada"));
    }
}
