/*
 * Signs the user in from four command-line arguments and builds a form with two list-style combo
 * boxes, a progress bar and a log box. FunctionsWindows fills these controls, and the form then
 * runs until it is closed.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using Beltaro.NewServicePack.Windows.Classes;

// ServicePackWindows <server> <login> <password> <database>: the service pack runs in a form.
static class Start
{
    /// <summary>
    /// Windows Forms needs its UI thread in a single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        // Main needs at least four arguments, because they are read by index before anything else
        // runs, and the user is kept in the static Program.Usuario for the title and log lines
        // below.
        Program.Usuario.GetUser(args[0], args[1], args[2], args[3]);
        var functions = new FunctionsWindows();

        var form = new Form { Text = "Service Pack - " + Program.Usuario.DataBase, ClientSize = new Size(420, 300) };
        // Simple combo boxes keep their lists open, so both lists show.
        var cboProcesso = new ComboBox { Left = 10, Top = 10, Width = 200, Height = 150, DropDownStyle = ComboBoxStyle.Simple };
        var cboSP = new ComboBox { Left = 210, Top = 10, Width = 200, Height = 150, DropDownStyle = ComboBoxStyle.Simple };
        var pgbProgresso = new ProgressBar { Left = 10, Top = 170, Width = 400 };
        var rtbLog = new RichTextBox { Left = 10, Top = 200, Width = 400, Height = 90 };
        form.Controls.AddRange(new Control[] { cboProcesso, cboSP, pgbProgresso, rtbLog });

        functions.FillComboBoxGroupBy(cboProcesso, "LXPROCESSOSP", "ID", "SP");
        functions.FillComboBox(cboSP, "LxProcessoSP", "Id", "SP", true, false);
        var lines = new ArrayList { "Usuário: " + Program.Usuario.Login, "Servidor: " + Program.Usuario.DataSource };
        functions.AddValueProgressBar(pgbProgresso, 25);
        functions.AddValueProgressBar(pgbProgresso, 25);
        // The percent sign holds only because the bar keeps ProgressBar's default range of 0 to
        // 100.
        lines.Add("Progresso: " + pgbProgresso.Value + "%");
        functions.FillRichTextBox(rtbLog, lines);

        Application.Run(form);
    }
}
