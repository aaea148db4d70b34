/*
 * Exercises the WinForms helpers. ComboBox fills cover distinct, descending and blank-row options
 * from a table, plus a grouped fill from LxProcessoSP. The other helpers are a capped progress-bar
 * increment and writing text or lines into TextBox and RichTextBox. The ComboBox helpers receive
 * no connection string, so every combo is created right after the static Program.Usuario signs in.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Forms;
using Beltaro.NewServicePack.Classes;
using Beltaro.NewServicePack.Windows.Classes;
using NewUtil.Classes;
using Xunit;

/// <summary>
/// Shares the collection with ServicePackTests so the two never run alongside each other while both
/// insert into LxProcessoSP.
/// </summary>
[Collection("LxProcessoSP")]
public class WindowsTests
{
    readonly FunctionsWindows functions = new FunctionsWindows();

    static ComboBox NewComboBox(string text)
    {
        Program.Usuario.GetUser(Settings.DataSource, Settings.Login, Settings.Password, Settings.DataBase);
        var comboBox = new ComboBox { Text = text };
        // Placing the combo on a Form gives it a binding context. Without one, setting DataSource
        // would not populate it.
        new Form().Controls.Add(comboBox);
        return comboBox;
    }

    /// <summary>
    /// Reads one column back from the DataTable bound to the combo.
    /// </summary>
    static string[] Column(ComboBox comboBox, string column) => ((DataTable)comboBox.DataSource).Rows.Cast<DataRow>().Select(r => r[column].ToString()).ToArray();

    [Fact]
    public void FillComboBoxBindsDistinctDescendingRowsAndABlankOne()
    {
        string table = Settings.NewName(), cs = Settings.ConnectionString;
        var data = new clsData();
        data.GetNonQuery(CommandType.Text, $"CREATE TABLE {table} (Codigo VARCHAR(10), Descricao VARCHAR(50))", cs);
        // ("B", "Bravo") is inserted twice so the distinct option has a duplicate to remove.
        foreach (var (codigo, descricao) in new[] { ("A", "Alfa"), ("C", "Charlie"), ("B", "Bravo"), ("B", "Bravo") })
            data.GetNonQuery(CommandType.Text, $"INSERT INTO {table} VALUES (@Codigo, @Descricao)", new[] { new SqlParameter("@Codigo", codigo), new SqlParameter("@Descricao", descricao) }, cs);

        var comboBox = NewComboBox("digitado");
        // With all three flags on, the duplicate Bravo collapses and rows sort descending by
        // description. A blank row is appended last, giving Charlie, Bravo, Alfa, "". The typed
        // text survives the binding.
        functions.FillComboBox(comboBox, table, "Codigo", "Descricao", true, true, true);
        Assert.Equal(new[] { "Charlie", "Bravo", "Alfa", "" }, Column(comboBox, "Descricao"));
        Assert.Equal("Codigo", comboBox.ValueMember);
        Assert.Equal("digitado", comboBox.Text);

        // With the defaults, all four rows come back in ascending code order, duplicates included.
        functions.FillComboBox(comboBox, table, "Codigo");
        Assert.Equal(new[] { "A", "B", "B", "C" }, Column(comboBox, "Codigo"));
    }

    [Fact]
    public void FillComboBoxGroupByPutsTheEmptySpWithTheNextIdFirst()
    {
        string sp = "SP" + Guid.NewGuid().ToString("N").Substring(0, 8);
        new clsFunctionsSP().InserirLxProcessoSP(sp, "sa", "", 1, 1, Settings.ConnectionString, "7.2", "maria");

        var comboBox = NewComboBox("");
        // The first row is an empty SP whose ID is one past the highest existing ID; for example,
        // with IDs 40 and 39 it is 41. The remaining rows follow in descending ID order.
        functions.FillComboBoxGroupBy(comboBox, "LXPROCESSOSP", "ID", "SP");
        var ids = Column(comboBox, "ID").Select(int.Parse).ToArray();
        Assert.Equal("", Column(comboBox, "SP")[0]);
        Assert.Equal(ids.Skip(1).Max() + 1, ids[0]);
        // Exactly one entry equals the label registered above.
        Assert.Single(Column(comboBox, "SP"), sp);
        Assert.Equal(ids.OrderByDescending(i => i), ids);
    }

    [Fact]
    public void AddValueProgressBarAddsUpToAHundred()
    {
        var bar = new ProgressBar();
        // Values add up: 10 + 10 = 20, and 20 + 85 = 105 is capped at 100. Adding 0 resets the bar
        // to 0, and 100 on its own gives 100.
        functions.AddValueProgressBar(bar, 10);
        functions.AddValueProgressBar(bar, 10);
        Assert.Equal(20, bar.Value);
        functions.AddValueProgressBar(bar, 85);
        Assert.Equal(100, bar.Value);
        functions.AddValueProgressBar(bar, 0);
        Assert.Equal(0, bar.Value);
        functions.AddValueProgressBar(bar, 100);
        Assert.Equal(100, bar.Value);
    }

    [Fact]
    public void FillTextBoxAndRichTextBoxWithTextNothingOrLines()
    {
        var textBox = new TextBox { Multiline = true };
        var richTextBox = new RichTextBox();
        // A single string is written with a trailing newline. A list writes each item on its own
        // line, followed by one blank line.
        functions.FillTextBox(textBox, "linha");
        functions.FillRichTextBox(richTextBox, new ArrayList { "um", "dois" });
        Assert.Equal("linha\n", textBox.Text.Replace("\r\n", "\n"));
        Assert.Equal("um\ndois\n\n", richTextBox.Text.Replace("\r\n", "\n"));

        // A list holding only whitespace, or no argument at all, leaves the box empty.
        functions.FillTextBox(textBox, new ArrayList { " " });
        functions.FillRichTextBox(richTextBox);
        Assert.Equal("", textBox.Text);
        Assert.Equal("", richTextBox.Text);
    }
}
