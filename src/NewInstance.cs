/*
 * Dialog for creating or editing an instance, which has a name, a refresh interval and a list of
 * fields. The parameterless constructor inserts a bare INSTANCE row with a fresh GUID at once,
 * giving NewField an instance ID to attach fields to. The string constructor loads an existing row
 * instead. Both call SetUpInstance, which builds the UI and loads the instance's fields into the
 * list view. Field buttons open NewField modally and reload the list afterwards, delete removes a
 * field with its history, and save writes the name, refresh interval and update time and sets
 * DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace Updater
{
    /// <summary>
    /// Interaction logic for NewInstance.xaml
    /// </summary>
    public partial class NewInstance : Window
    {
        bool modified;
        public string instanceID;

        UpdateInstance currentInstance;

        List<Field> fieldList;
        /// <summary>
        /// constructor for creating new instance
        /// </summary>
        public NewInstance()
        {
            //create a value in the database first
            instanceID = Guid.NewGuid().ToString();
            // Only ID is set here, so the row exists even if the dialog is cancelled;
            // RefreshInstance in the factory lists only rows whose NAME is not NULL.
            string sql = "INSERT INTO INSTANCE (ID) VALUES ('" + instanceID + "')";
            DatabaseInstance.Instance.Execute(sql);

            // UpdateFields inside SetUpInstance needs instanceID, which is assigned above;
            // currentInstance is built afterwards but before Window_Loaded binds it.
            SetUpInstance();        
            currentInstance = new UpdateInstance(instanceID, "", "", 0, 0, 0, -1);           
        }

        /// <summary>
        /// constructor for modifying instance
        /// </summary>
        /// <param name="instanceID"></param>
        public NewInstance(string instanceID)
        {
            string sql = "SELECT * FROM INSTANCE WHERE ID='" + DatabaseInstance.Instance.EscapeCharacters(instanceID) + "'";
            SQLiteDataReader rdr = DatabaseInstance.Instance.Query(sql);
            // Only the first matching row is read.
            if (rdr.Read())
            {
                this.instanceID = instanceID;
                string name = DatabaseInstance.Instance.FieldString(rdr, "NAME");
                string URL = DatabaseInstance.Instance.FieldString(rdr, "URL");
                string status = DatabaseInstance.Instance.FieldString(rdr, "STATUS");
                int refreshMinutes = DatabaseInstance.Instance.FieldInt(rdr, "REFRESH_MINUTES");
                int lastRefresh = DatabaseInstance.Instance.FieldInt(rdr, "LAST_REFRESH");
                int lastUpdated = DatabaseInstance.Instance.FieldInt(rdr, "LAST_UPDATE");
                int minutesLeft = DatabaseInstance.Instance.FieldInt(rdr, "MINUTES_LEFT");
                // A stored countdown below 1 is shown as the full interval, e.g. refresh 30 with
                // minutes left 0 displays 30.
                if (minutesLeft < 1)
                    minutesLeft = refreshMinutes;
                currentInstance = new UpdateInstance(instanceID, name,status,refreshMinutes,lastRefresh,lastUpdated,minutesLeft);
                modified = true;
            }
            rdr.Close();

            SetUpInstance();
        }

        /// <summary>
        /// setting up UI default values, binding fields
        /// </summary>
        public void SetUpInstance()
        {            
            modified = false;
            InitializeComponent();

            UpdateFields();
        }

        /// <summary>
        /// find fields for current instance setup, bind listview of fields to data
        /// </summary>
        private void UpdateFields()
        {
            // A fresh list is built on every call, so each reload reflects the database after
            // NewField or a delete has run; Items.Refresh then redraws the view.
            fieldList = new List<Field>();

            string sql = "SELECT * FROM FIELD WHERE INSTANCE_ID='" + DatabaseInstance.Instance.EscapeCharacters(instanceID.ToString()) + "'";
            SQLiteDataReader rdr = DatabaseInstance.Instance.Query(sql);
            while (rdr.Read())
            {
                int fieldID = DatabaseInstance.Instance.FieldInt(rdr, "ID");
                string name = DatabaseInstance.Instance.FieldString(rdr, "NAME");
                string value = DatabaseInstance.Instance.FieldString(rdr, "VALUE");
                string xpath = DatabaseInstance.Instance.FieldString(rdr, "XPATH");
                string URL = DatabaseInstance.Instance.FieldString(rdr, "URL");
                string isDynamic = DatabaseInstance.Instance.FieldString(rdr, "IS_DYNAMIC");

                fieldList.Add(new Field(fieldID, name, value, xpath, URL, instanceID,isDynamic));
            }
            rdr.Close();
            fieldsListView.ItemsSource = fieldList;
            fieldsListView.Items.Refresh();
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

            // Binding waits until the window loads, by which time either constructor has set
            // currentInstance.
            DataContext = currentInstance;
        }

        private void TextBlock_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void TextBlock_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // ShowDialog blocks until the field dialog closes, so UpdateFields sees any row it
            // saved, or nothing new after a cancel.
            NewField nf = new NewField(instanceID);
            nf.ShowDialog();
            UpdateFields();
        }

        private void modifyFieldButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only the first selected field is opened; with nothing selected the click does
            // nothing.
            if (fieldsListView.SelectedItems.Count > 0)
            {
                int fieldID = ((Field)fieldsListView.SelectedItems[0]).fieldID;
                NewField nf = new NewField(fieldID);
                nf.ShowDialog();
                UpdateFields();
            }
        }
        private void SaveButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            string name = DatabaseInstance.Instance.EscapeCharacters(nameTextBox.Text);
            // The refresh interval comes from the bound instance object, the name from the text
            // box, and LAST_UPDATE from the current UTC time passed through ToUnixTimeStamp.
            string refresh = currentInstance.refreshMinutes.ToString();
            int unixTime = DatabaseInstance.Instance.ToUnixTimeStamp(DateTime.UtcNow);
            


            string sql = "update INSTANCE set NAME='" + name + "',LAST_UPDATE=" + unixTime+",REFRESH_MINUTES=" + refresh + " WHERE ID='" + DatabaseInstance.Instance.EscapeCharacters(instanceID.ToString()) + "'";
            DatabaseInstance.Instance.Execute(sql);
            this.DialogResult = true;

            this.Close();
        }
        private void cancelButton1_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void Button_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (fieldsListView.SelectedItems.Count > 0)
            {
                string fieldID = ((Field)fieldsListView.SelectedItems[0]).fieldID.ToString();

                // History rows are deleted before the field row, so no VALUE_HISTORY row is left
                // pointing at a removed FIELD ID; the list is reloaded even when nothing was
                // selected.
                string sql3 = "DELETE FROM VALUE_HISTORY WHERE FIELD_ID=" + fieldID;
                string sql2 = "DELETE FROM FIELD WHERE ID=" + fieldID;
                DatabaseInstance.Instance.Execute(sql3);
                DatabaseInstance.Instance.Execute(sql2);
            }
            UpdateFields();
        }
    }

}
