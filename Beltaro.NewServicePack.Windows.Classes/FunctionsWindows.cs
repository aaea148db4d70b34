/*
 * Fills WinForms combo boxes with rows from the database, moves progress bars forward, and writes
 * a string or a list of lines into text and rich text boxes. The FillComboBox overloads fill in
 * default arguments and pass them to the seven-argument version. That version builds a SELECT by
 * joining strings, runs it through the shared clsData instance with the connection string from
 * Program.Usuario, binds the resulting DataTable, and puts back the text the box showed before.
 * Query or binding errors appear in a message box and are not rethrown.
 */
using System;
using System.Collections;
using System.Data;
using System.Windows.Forms;
using NewUtil.Classes;

namespace Beltaro.NewServicePack.Windows.Classes
{
    public class FunctionsWindows
    {
        /// <summary>
        /// One clsData instance, used by both combo-fill methods to run their queries.
        /// </summary>
        private clsData data = new clsData();

        public void FillComboBox(ComboBox comboBox, string strTable, string strKey)
        {
            FillComboBox(comboBox, strTable, strKey, strKey, false, false, false);
        }

        public void FillComboBox(ComboBox comboBox, string strTable, string strKey, bool blnIncludeBlank)
        {
            FillComboBox(comboBox, strTable, strKey, strKey, false, false, blnIncludeBlank);
        }

        public void FillComboBox(ComboBox comboBox, string strTable, string strKey, string strDescription)
        {
            FillComboBox(comboBox, strTable, strKey, strDescription, false, false, false);
        }

        public void FillComboBox(ComboBox comboBox, string strTable, string strKey, string strDescription, bool blnIncludeBlank)
        {
            FillComboBox(comboBox, strTable, strKey, strDescription, false, false, blnIncludeBlank);
        }

        public void FillComboBox(ComboBox comboBox, string strTable, string strKey, string strDescription, bool blnDescending, bool blnIncludeBlank)
        {
            FillComboBox(comboBox, strTable, strKey, strDescription, blnDescending, false, blnIncludeBlank);
        }

        /// <summary>
        /// Table and column names go into the SQL exactly as given. For example, key "ID",
        /// description "NAME" and table "T" give "SELECT ID, NAME FROM T ORDER BY NAME". When key
        /// equals description, a single column is selected, so distinct "SP" gives "SELECT DISTINCT
        /// SP FROM T ORDER BY SP".
        /// </summary>
        public void FillComboBox(ComboBox comboBox, string strTable, string strKey, string strDescription, bool blnDescending, bool blnDistinct, bool blnIncludeBlank)
        {
            // The current text is saved before the DataSource replaces the items, so it can be put
            // back after binding.
            string strText = comboBox.Text;

            string strCommandText = "SELECT " + (blnDistinct ? "DISTINCT " : "") + strKey + (strKey == strDescription ? "" : ", ") + (strKey == strDescription ? "" : strDescription) + " FROM " + strTable + " ORDER BY " + strDescription + (blnDescending ? " DESC" : "");
            try
            {
                DataTable dataTable = data.GetDataTable(CommandType.Text, strCommandText, Program.Usuario.ConnectionString);

                if (blnIncludeBlank)
                {
                    // The blank row is added after the query rows, so it comes last in the table.
                    // When key and description are the same, the table has only one column to set.
                    DataRow dataRow = dataTable.NewRow();
                    if (strKey == strDescription)
                        dataRow[strKey] = "";
                    else
                    {
                        dataRow[strKey] = "";
                        dataRow[strDescription] = "";
                    }
                    dataTable.Rows.Add(dataRow);
                }
                // The value and display columns are set before DataSource, so the binding uses
                // them.
                comboBox.ValueMember = strKey.ToString();
                comboBox.DisplayMember = strDescription.ToString();
                comboBox.DataSource = dataTable;
                if (blnIncludeBlank)
                    comboBox.Text = "";

                //Mantem o texto
                comboBox.Text = strText;
            }
            catch (Exception ex)
            {
                // On failure the exception message is shown, and the box keeps whatever state it
                // reached before the error.
                MessageBox.Show(ex.Message, "Service Pack", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs a fixed query that ignores strTable. It returns the highest ID for each SP plus one
        /// row holding the overall maximum ID plus one and an empty SP, all sorted by ID
        /// descending. For example, SP A with IDs 1 and 3 and SP B with ID 2 give (4,''), (3,A),
        /// (2,B). strKey and strDescription only choose the bound columns of this result.
        /// </summary>
        public void FillComboBoxGroupBy(ComboBox comboBox, string strTable, string strKey, string strDescription)
        {
            string strText = comboBox.Text;

            string strCommandText = " SELECT MAX(ID) AS ID, SP FROM LXPROCESSOSP GROUP BY SP UNION ALL SELECT top 1 MAX(ID) + 1 AS ID, '' FROM LXPROCESSOSP  ORDER BY ID DESC  ";
            
            try
            {
                DataTable dataTable = data.GetDataTable(CommandType.Text, strCommandText, Program.Usuario.ConnectionString);

                comboBox.ValueMember = strKey.ToString();
                comboBox.DisplayMember = strDescription.ToString();
                comboBox.DataSource = dataTable;

                //Mantem o texto
                comboBox.Text = strText;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Service Pack", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// intValue is added as an increment, but 100 fills the bar and 0 resets it. Sums are
        /// capped at 100, so 90 plus 15 gives 100, while 40 plus 25 gives 65.
        /// </summary>
        public void AddValueProgressBar(ProgressBar progressBar, int intValue)
        {
            if (intValue == 100)
                progressBar.Value = 100;
            else
                progressBar.Value = (intValue == 0 ? intValue : ((progressBar.Value + intValue) >= 100 ? 100 : progressBar.Value + intValue));
        }

        /// <summary>
        /// Null or whitespace input clears the box; any other text is followed by one newline.
        /// </summary>
        public void FillTextBox(TextBox textBox, string strText)
        {
            textBox.Text = (string.IsNullOrWhiteSpace(strText) ? "" : strText + Environment.NewLine);
        }

        public void FillTextBox(TextBox textBox)
        {
            FillTextBox(textBox, "");
        }

        /// <summary>
        /// Each item ends with its own newline and one more newline is added at the end, so "a","b"
        /// gives a, newline, b, newline, newline. Items must be strings or the foreach cast throws,
        /// and an empty list clears the box.
        /// </summary>
        public void FillTextBox(TextBox textBox, ArrayList text)
        {
            string strText = "";
            foreach (string Text in text)
                strText += Text + Environment.NewLine;
            textBox.Text = (string.IsNullOrWhiteSpace(strText) ? "" : strText + Environment.NewLine);
        }

        public void FillRichTextBox(RichTextBox richTextBox, string strText)
        {
            richTextBox.Text = (string.IsNullOrWhiteSpace(strText) ? "" : strText + "\n");
        }

        public void FillRichTextBox(RichTextBox richTextBox)
        {
            FillRichTextBox(richTextBox, "");
        }

        /// <summary>
        /// Same as the TextBox version, but it joins lines with "\n" instead of
        /// Environment.NewLine.
        /// </summary>
        public void FillRichTextBox(RichTextBox richTextBox, ArrayList text)
        {
            string strText = "";
            foreach (string Text in text)
                strText += Text + "\n";
            richTextBox.Text = (string.IsNullOrWhiteSpace(strText) ? "" : strText + "\n");
        }
    }
}
