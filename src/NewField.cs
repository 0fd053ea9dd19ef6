/*
 * Dialog that creates a new field for an instance or edits an existing one, where a field pairs a
 * URL with an XPath whose extracted value is stored. One constructor starts from a blank Field
 * tied to an instance ID; the other sets modified and loads the FIELD row by ID in SetupField. The
 * form binds to currentField. The test button shows what the XPath currently yields. Save fetches
 * that value once more, then writes an INSERT or an UPDATE depending on modified before closing.
 */
using System.Data.SQLite;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Updater
{
    /// <summary>
    /// Interaction logic for NewField.xaml
    /// </summary>
    public partial class NewField : Window
    {

        /// <summary>
        /// DataContext of the form; the test and save handlers read its URL, XPath, Name and
        /// isDynamic.
        /// </summary>
        Field currentField;
        int fieldID;
        bool modified;

        public NewField(string instanceID)
        {
            modified = false;
            InitializeComponent();
            // ID 0 and IS_DYNAMIC "N" describe a field not yet in the database; since modified
            // stays false, save inserts without an ID.
            currentField = new Field(0, "", "", "", "", instanceID, "N");
            SetupField();
        }

        //modified is true when field is being updated instead of creating a new one
        public NewField(int fieldID)
        {
            this.fieldID = fieldID;
            modified = true;
            InitializeComponent();
            SetupField();
        }

        private void SetupField()
        {
            if (modified)   //If modifying a field, fetch all details of field and assign to currentField
            {
                string sql = "SELECT * FROM FIELD WHERE ID=" + fieldID;
                SQLiteDataReader rdr = DatabaseInstance.Instance.Query(sql);
                // If no row has this ID, the loop never runs and currentField keeps its default of
                // null, which then becomes the DataContext.
                while (rdr.Read())
                {
                    fieldID = DatabaseInstance.Instance.FieldInt(rdr, "ID");
                    string name = DatabaseInstance.Instance.FieldString(rdr, "NAME");
                    string value = DatabaseInstance.Instance.FieldString(rdr, "VALUE");
                    string URL = DatabaseInstance.Instance.FieldString(rdr, "URL");
                    string xpath = DatabaseInstance.Instance.FieldString(rdr, "XPATH");
                    string instanceID = DatabaseInstance.Instance.FieldString(rdr, "INSTANCE_ID");
                    string isDynamic = DatabaseInstance.Instance.FieldString(rdr, "IS_DYNAMIC");
                    modified = true;
                    currentField = new Field(fieldID, name, value, xpath, URL, instanceID, isDynamic);
                }
                rdr.Close();
            }
            //set up UI depending on whether the field is being modified or created new
            DataContext = currentField;
        }

        private void testButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            xpathValueTextBox.Text = DatabaseInstance.Instance.getXpathValue(currentField.URL, currentField.xpath, currentField.isDynamic);
        }

        private void saveButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The stored value is fetched live from the page using the text currently in
            // xpathTextBox, then escaped before being embedded in the SQL text.
            string value = DatabaseInstance.Instance.EscapeCharacters(DatabaseInstance.Instance.getXpathValue(currentField.URL, xpathTextBox.Text, currentField.isDynamic));
            string xpath = DatabaseInstance.Instance.EscapeCharacters(currentField.XPath);
            string url = DatabaseInstance.Instance.EscapeCharacters(currentField.URL);
            string name = DatabaseInstance.Instance.EscapeCharacters(currentField.Name);
            string isDynamic = "N";
            // IS_DYNAMIC is stored as the text Y or N; Field's constructor turns it back into a
            // bool by comparing with "Y".
            if (currentField.isDynamic) isDynamic = "Y";

            // An empty result lets the user abort: answering No returns before any SQL runs and
            // leaves the dialog open.
            if (value == "")
            {
                MessageBoxResult result = MessageBox.Show("XPath return nothing. Continue?", "Xpath", MessageBoxButton.YesNo);
                if (result == MessageBoxResult.No)
                    return;
            }

            string sql = "INSERT INTO FIELD ( XPATH, INSTANCE_ID, URL, NAME, VALUE, IS_DYNAMIC ) VALUES ('" + xpath + "','" + currentField.instanceID + "','" + url + "','" + name + "','" + value + "' , '"+isDynamic+"')";
            // Edit mode replaces the INSERT with an UPDATE keyed by fieldID, and the field's
            // INSTANCE_ID is left unchanged.
            if (modified)
            {
                sql = "UPDATE FIELD SET XPATH='" + xpath + "', URL='" + url + "',NAME='" + name + "',VALUE='" + value +"', IS_DYNAMIC='"+isDynamic+ "' WHERE ID=" + fieldID;
            }
            DatabaseInstance.Instance.Execute(sql);
            Close();
        }

        private void cancelButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }
    }
}
