/*
 * Keeps a set of watched instances current. Each instance gets an UpdateTimer; when one fires, a
 * background task reads each field's page through DatabaseInstance.getXpathValue, writes changed
 * values to the database with a history row, and rebinds both list views. The timer's progress
 * event writes the remaining minutes back to the database. Buttons and menu items add, edit,
 * refresh or remove instances, or open a field's history or URL. The instance and field lists live
 * in UpdateInstanceFactory, which the UI thread and the refresh tasks share, and any work on
 * controls goes through the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Updater;

namespace Updater
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the instances and fields that both list views show; refresh tasks change it off
        /// the UI thread.
        /// </summary>
        UpdateInstanceFactory updateInstanceFactory;
        /// <summary>
        /// One timer per instance ID. volatile covers only the reference to the dictionary, not its
        /// entries; entries are added in RefreshUI and the add button and removed by the remove
        /// button, all on the UI thread.
        /// </summary>
        volatile Dictionary<string,UpdateTimer> refreshTimers;
        public MainWindow()
        {
            InitializeComponent();
            refreshTimers = new Dictionary<string, UpdateTimer>();
            // Runs the statement DeleteBlankInstanceSQL builds before the factory is created, so
            // the first load already reflects it.
            string sql = DatabaseInstance.Instance.DeleteBlankInstanceSQL();
            DatabaseInstance.Instance.Execute(sql);
            updateInstanceFactory = new UpdateInstanceFactory();
            RefreshUI();
        }   
        void RefreshUI()
        {
            // The factory reloads first, so the list view and the timers below work from the
            // current instances.
            updateInstanceFactory.RefreshInstance();
            RefreshListView();
            foreach (var item in updateInstanceFactory.getList().Values)
            {
                // Instances that already have a timer are skipped, so a repeated call never starts
                // a second timer for the same ID.
                if (!refreshTimers.ContainsKey(item.instanceId))
                {
                    // minutesLeft is held as a string, and int.Parse throws FormatException if it
                    // is not a whole number. The timer starts from the remaining minutes rather
                    // than a full interval.
                    UpdateTimer updateTimer = new UpdateTimer(item.instanceId,item.refreshMinutes,int.Parse(item.minutesLeft) );
                    updateTimer.processEvent += RefreshTimerUpdate;
                    updateTimer.progressEvent += UpdateTimerProgress;
                    updateTimer.Start();
                    refreshTimers.Add(item.instanceId, updateTimer);
                }
            }
            App.Current.Dispatcher.Invoke(() => {
                instanceListView.Items.Refresh();
            });
        }
        void RefreshInstance(string instanceID)
        {
            // The refresh runs on the thread pool and this method returns at once, so the caller
            // is not held up while pages are read.
            Task task = new Task(() => RefreshValues(instanceID));
            // A refresh that throws shows its error in the status label, and the instance's timer,
            // if it still has one, starts a full interval again.
            task.ContinueWith(t => App.Current.Dispatcher.Invoke(() =>
            {
                UpdateStatusLabel("Refresh failed: " + t.Exception.GetBaseException().Message);
                UpdateTimer timer;
                if (refreshTimers.TryGetValue(instanceID, out timer))
                    timer.Restart();
            }), TaskContinuationOptions.OnlyOnFaulted);
            task.Start();
        }
        void RefreshTimerUpdate(object o, EventArgs e)
        {
            // The sender is the UpdateTimer that raised processEvent, so the cast holds for the
            // timers wired in RefreshUI and the add button.
            UpdateTimer updateTimer = (UpdateTimer)o;
            RefreshInstance(updateTimer.instanceID);
        }
        void UpdateTimerProgress(object o, EventArgs e)
        {
           
            UpdateTimer timer = (UpdateTimer)o;
         
            // At zero no field row is written, so the stored minutes left keep their last positive
            // value; the last-update write below runs in either case.
            if (timer.minutesLeft > 0)
            {
                // Field entries are matched by instance ID, and ToList copies the matches, so the
                // loop works on a fixed list.
                IEnumerable<InstanceField> filteredFields = updateInstanceFactory.getInstanceFieldList().Where(inst => inst.Value.instanceID == timer.instanceID).Select(inst => inst.Value);
                foreach (InstanceField field in filteredFields.ToList())
                {
                    // Every field of the instance gets the timer's count, so an instance with two
                    // fields runs two statements per progress event.
                    field.MinutesLeft = timer.minutesLeft;
                    string sql = DatabaseInstance.Instance.UpdateMinutesLeftSQL(field.instanceID, field.minutesLeft);
                    DatabaseInstance.Instance.Execute(sql);
                }
            }
            // Records the current time through UpdateLastUpdateSQL on every progress event.
            string lastUpdate = DatabaseInstance.Instance.UpdateLastUpdateSQL(DateTime.Now);
            DatabaseInstance.Instance.Execute(lastUpdate);
        }
        void UpdateFields(string instanceID, string newValue)
        {
        }
        void UpdateStatusLabel(string text)
        {
            // Invoke is synchronous, so a refresh task that calls this waits until both labels
            // show the text.
            App.Current.Dispatcher.Invoke(() =>
            {
                statusViewText.Text = text;
                statusEditText.Text = text;
            });

        }
        void RefreshValues(string instanceID)
        {
            // Clears the factory's fields for this instance and runs the InsertNewFieldHistorySQL
            // statement before any field is read.
            updateInstanceFactory.CleanFields(instanceID);
            string fld = DatabaseInstance.Instance.InsertNewFieldHistorySQL();
            DatabaseInstance.Instance.Execute(fld);
            // These defaults stand if the instance row is missing; if the query returns several
            // rows, the last one wins.
            int refreshMinutes = 1;
            int minutesLeft = 1;
            string name = "";
            string instanceSQL = DatabaseInstance.Instance.FetchInstanceByIDSQL(instanceID);
            using (var reader = DatabaseInstance.Instance.Query(instanceSQL))
            {
                while (reader.Read())
                {
                    refreshMinutes = DatabaseInstance.Instance.FieldInt(reader, "REFRESH_MINUTES");
                    name = DatabaseInstance.Instance.FieldString(reader, "NAME");
                    minutesLeft = DatabaseInstance.Instance.FieldInt(reader, "MINUTES_LEFT");
                }
                reader.Close();
            }
            string sql = DatabaseInstance.Instance.FetchFieldByInstanceIDSQL(instanceID);
            using (var reader = DatabaseInstance.Instance.Query(sql))
            {
                Dictionary<string, string> exists = new Dictionary<string, string>();
                while (reader.Read())
                {
                    string url = DatabaseInstance.Instance.FieldString(reader, "URL");
                    string id = DatabaseInstance.Instance.FieldInt(reader, "ID").ToString();
                    string xpath = DatabaseInstance.Instance.FieldString(reader, "XPATH");
                    string value = DatabaseInstance.Instance.FieldString(reader, "VALUE");
                    string is_dynamic = DatabaseInstance.Instance.FieldString(reader, "IS_DYNAMIC");
                    string date = DatabaseInstance.Instance.FieldInt(reader, "DATE").ToString();
                    bool is_dynamic_bool = false;
                    if (is_dynamic == "Y") is_dynamic_bool = true;
                    UpdateStatusLabel("Retrieving data from " + url);
                    // Reads the page at url and evaluates xpath on the refresh task, so a slow
                    // page holds up only this instance's refresh while the status label names the
                    // URL.
                    string xpathValue = DatabaseInstance.Instance.getXpathValue(url, xpath, is_dynamic_bool);
                    // Add throws ArgumentException on a repeated field ID. That faults the task,
                    // and the continuation in RefreshInstance then shows the refresh as failed.
                    exists.Add(id, id);

                    // A field not yet in the factory is added with the instance's name and timing
                    // before getInstanceField is used below.
                    if (!updateInstanceFactory.getInstanceFieldList().ContainsKey(id))
                    {
                        updateInstanceFactory.AddField(instanceID, name, refreshMinutes, minutesLeft);
                    }

                    // A value counts as changed only when the page gave non-empty text that
                    // differs from the stored VALUE. For example, stored "10" and read "12" write
                    // the timing, the new value and a history row, then set oldValue "10" and
                    // fieldValue "12". A read of "" keeps "10" and adds no history.
                    if (xpathValue != null && xpathValue != "" && xpathValue != value)//value has been updated
                    {
                        int lastUnixTimeStamp = DatabaseInstance.Instance.ToUnixTimeStamp(DateTime.Now);
                        // The escaped text goes into the SQL strings, while the factory keeps the
                        // unescaped xpathValue for display.
                        string escapedString = DatabaseInstance.Instance.EscapeCharacters(xpathValue);
                        string sqlTiming = DatabaseInstance.Instance.UpdateInstanceTimingSQL(lastUnixTimeStamp, instanceID);
                        string updateFieldValue = DatabaseInstance.Instance.UpdateFieldValueByID(id, escapedString, lastUnixTimeStamp);
                        string field_history = DatabaseInstance.Instance.InsertHistorySQL(id, escapedString, lastUnixTimeStamp);

                        DatabaseInstance.Instance.Execute(sqlTiming);
                        DatabaseInstance.Instance.Execute(updateFieldValue);
                        DatabaseInstance.Instance.Execute(field_history);
                        updateInstanceFactory.getInstanceField(id).oldValue = value;
                        updateInstanceFactory.getInstanceField(id).fieldValue = xpathValue;
                    }
                    // Set on every row, changed or not, so the countdown shown goes back to the
                    // full interval after each refresh; a 15 minute instance shows 15 again.
                    updateInstanceFactory.getInstanceField(id).refreshMinutes = refreshMinutes;
                    updateInstanceFactory.getInstanceField(id).minutesLeft = refreshMinutes;
                }
            }
            RefreshListView();
            // The timer restarts only after every field has been read, so the next interval counts
            // from the end of this refresh. For example, with a 10 minute interval and a 3 minute
            // read, the next refresh is due 13 minutes after this one started. This throws
            // KeyNotFoundException if no timer was registered for the ID. The timer takes the
            // refresh minutes read above, which the instance dialog may have changed. The timers
            // are read on the UI thread, which alone adds and removes them.
            App.Current.Dispatcher.Invoke(() =>
            {
                refreshTimers[instanceID].totalMinutes = refreshMinutes;
                refreshTimers[instanceID].Restart();
            });
            UpdateStatusLabel("");
        }
        void RefreshListView()
        {
            App.Current.Dispatcher.Invoke(() =>
            {

                // ToList snapshots the sorted values, newest lastUpdated first, so later changes
                // to the factory show only after the next call to this method.
                instanceListView.ItemsSource = updateInstanceFactory.getList().Select(inst => inst.Value).OrderByDescending(inst => inst.lastUpdated).ToList();
                // Fields from every instance are sorted together by date, newest first.
                viewInstanceListView.ItemsSource = updateInstanceFactory.getInstanceFieldList().Select(inst => inst.Value).OrderByDescending(inst => inst.date).ToList();
                instanceListView.Items.Refresh();
            });
        }

        private void listView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
         
        }

        private void modifyInstanceButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (instanceListView.SelectedItems.Count > 0)
            {
                // Only the first selected instance is edited, even when several are selected.
                string tag = ((UpdateInstance)instanceListView.SelectedItems[0]).instanceId;
                NewInstance instance = new NewInstance(tag);
                instance.ShowDialog();
                if (instance.DialogResult.Value)
                {
                    // The factory reloads the instance so the Edit tab shows its new name and
                    // refresh minutes. The refresh runs in the background, so the timing write
                    // below can happen before the refresh finishes.
                    updateInstanceFactory.AddInstance(tag);
                    RefreshInstance(tag);
                    int lastUnixTimeStamp = DatabaseInstance.Instance.ToUnixTimeStamp(DateTime.Now);
                    string sqlTiming = DatabaseInstance.Instance.UpdateInstanceTimingSQL(lastUnixTimeStamp, tag);
                    DatabaseInstance.Instance.Execute(sqlTiming);
                }
            }
        }

        private void addInstanceButton1_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            NewInstance instance = new NewInstance();
            instance.ShowDialog();
            // DialogResult is a bool?, so comparing with true treats null the same as cancel.
            if (instance.DialogResult == true)
            {
                updateInstanceFactory.AddInstance(instance.instanceID);
                // The indexer throws KeyNotFoundException if AddInstance did not load the new ID.
                UpdateInstance newInstance = updateInstanceFactory.getList()[instance.instanceID];
                // The new instance gets a timer built the same way as in RefreshUI. It is not
                // refreshed now, only when processEvent is raised or a refresh is asked for.
                UpdateTimer updateTimer = new UpdateTimer(instance.instanceID, newInstance.refreshMinutes, int.Parse(newInstance.minutesLeft));
                updateTimer.processEvent += RefreshTimerUpdate;
                updateTimer.progressEvent += UpdateTimerProgress;
                updateTimer.Start();
                // Add throws ArgumentException if this ID already has a timer.
                refreshTimers.Add(newInstance.instanceId, updateTimer);
                RefreshListView();
            }
        }

        private void refreshButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (instanceListView.SelectedItems.Count > 0)
            {
                string selectedInstanceID = ((UpdateInstance)instanceListView.SelectedItems[0]).instanceId;
                RefreshInstance(selectedInstanceID);
            }
        }

        private void removeInstanceButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (instanceListView.SelectedItems.Count > 0)
            {
                UpdateInstance _item = ((UpdateInstance)instanceListView.SelectedItems[0]);
                MessageBoxResult dialogResult = MessageBox.Show("Are you sure you want to remove?", "Delete", MessageBoxButton.YesNo);
                if (dialogResult == MessageBoxResult.Yes)
                {
                    // Single quotes are doubled, which is how SQL writes a quote inside a string
                    // literal, and a null ID becomes an empty string before it goes into the three
                    // statements below.
                    string escapedID = (_item.instanceId ?? "").Replace("'", "''");
                    // The history rows of the instance's fields go first, then the fields, then
                    // the instance, so no rows are left pointing at a removed field or instance.
                    string deleteHistory = "delete from value_history where field_id in (select id from field where INSTANCE_ID='" + escapedID + "')";
                    string deleteField = "delete from field where INSTANCE_ID='" + escapedID + "'";
                    string deleteInstance = "delete from instance where ID='" + escapedID + "'";
                    DatabaseInstance.Instance.Execute(deleteHistory);
                    DatabaseInstance.Instance.Execute(deleteField);
                    DatabaseInstance.Instance.Execute(deleteInstance);
                    // The timer is stopped before its entry goes, so it no longer ticks for the
                    // removed instance.
                    refreshTimers[_item.instanceId].minuteTimer.Stop();
                    // The timer entry, the factory entry and the list view are cleared only after
                    // the database rows are gone.
                    refreshTimers.Remove(_item.instanceId);
                    updateInstanceFactory.RemoveInstance(_item.instanceId);
                    RefreshListView();
                }
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {

        }

        private void refreshContext_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (viewInstanceListView.SelectedItems.Count > 0)
            {
               // Refreshes the whole instance that owns the selected field, not just that one
               // field.
               string instanceID = ((InstanceField)viewInstanceListView.SelectedItems[0]).instanceID;
                RefreshInstance(instanceID);
            }
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (viewInstanceListView.SelectedItems.Count > 0)
            {
                string fieldID = ((InstanceField)viewInstanceListView.SelectedItems[0]).fieldID;
                // ShowDialog blocks until the history dialog for the selected field is closed.
                HistoryDialog historyDialog= new HistoryDialog(fieldID);
                historyDialog.ShowDialog();
            }
        }

        private void MenuItem_Click_1(object sender, RoutedEventArgs e)
        {
            if (viewInstanceListView.SelectedItems.Count > 0)
            {
                string url = ((InstanceField)viewInstanceListView.SelectedItems[0]).url;
                // Hands the field's stored URL to Process.Start, which opens it outside the
                // application.
                System.Diagnostics.Process.Start(url);
            }
        }
    }
}
