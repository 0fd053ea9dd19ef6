/*
 * Shows the stored value history of one field as a list, newest first, and binds the detail area
 * to whichever entry is selected. The constructor reads the VALUE_HISTORY rows joined with their
 * FIELD row into InstanceField objects, fills the list box and starts with the newest entry as
 * DataContext. The selection handler then swaps DataContext as the user picks entries.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Updater
{
    /// <summary>
    /// Interaction logic for HistoryDialog.xaml
    /// </summary>
    public partial class HistoryDialog : Window
    {
        List<InstanceField> fieldList;
        InstanceField currentField;

        public HistoryDialog(string fieldID)
        {
            fieldList = new List<InstanceField>();
            InitializeComponent();

            long parsedFieldID;
            // A non-numeric fieldID leaves parsedFieldID at 0, so the query asks for field 0
            // instead of throwing, while the raw string is still what each InstanceField receives.
            long.TryParse(fieldID, out parsedFieldID);
            string sql = "SELECT FIELD.NAME FIELDNAME, VALUE_HISTORY.VALUE VALUEHISTORY, FIELD.INSTANCE_ID INSTANCEID, VALUE_HISTORY.DATE VALUEDATE, FIELD.URL FIELDURL " +
                "FROM VALUE_HISTORY " +
                " JOIN FIELD ON FIELD.ID = VALUE_HISTORY.FIELD_ID " +
                " WHERE FIELD_ID=" + parsedFieldID + " ORDER BY VALUEDATE DESC";
            SQLiteDataReader rdr = DatabaseInstance.Instance.Query(sql);
            while (rdr.Read())
            {
                string fieldName = DatabaseInstance.Instance.FieldString(rdr, "FIELDNAME");
                string valueHistory = DatabaseInstance.Instance.FieldString(rdr, "VALUEHISTORY");
                string instanceID = DatabaseInstance.Instance.FieldString(rdr, "INSTANCEID");
                int dateUnix = DatabaseInstance.Instance.FieldInt(rdr, "VALUEDATE");
                string fieldURL = DatabaseInstance.Instance.FieldString(rdr, "FIELDURL");
                string date = DatabaseInstance.Instance.ToDateTime(dateUnix).ToString();
                // The instance name is passed empty, so each entry's name becomes " - " followed
                // by the field name, and both refresh counts are zero.
                fieldList.Add(new InstanceField(fieldID, instanceID, "", fieldName, valueHistory, "", 0, 0, fieldURL, date));
            }
            rdr.Close();
            // Rows arrive sorted newest first, so index 0 is the latest value; with no history
            // DataContext ends up null.
            currentField = fieldList.Count > 0 ? fieldList[0] : null;
            historyListBox.ItemsSource = fieldList;
            historyListBox.Items.Refresh();
            DataContext = currentField;
        }

        private void historyListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            currentField = (InstanceField)historyListBox.SelectedItem;
            DataContext = currentField;

        }
    }
}
