/*
 * Holds the in-memory model the main window works from: a factory caching instances and their
 * fields from the database, a per-instance countdown timer, and the data classes bound to the UI.
 * RefreshInstance rebuilds both caches from every named INSTANCE row, calling AddUpdateInstance
 * and AddField for each. AddInstance does the same for one ID, and CleanFields and RemoveInstance
 * drop cached entries. Each UpdateTimer ticks once a minute on the dispatcher, raising
 * progressEvent every tick and processEvent when its count runs out. Restart begins a new
 * countdown. Every reader here is closed once its rows are copied.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.Linq;
using System.Windows.Threading;

namespace Updater
{
    /// <summary>
    /// Instance factory to standardize update instances data, instead of using SQLiteDataReader to get data from the database whenever its needed
    /// and to avoid DataReaders staying open and causing issues.
    /// </summary>
    class UpdateInstanceFactory
    {
        /// <summary>
        /// Keyed by instance ID; AddUpdateInstance replaces an entry with the same ID instead of
        /// throwing on a duplicate key.
        /// </summary>
        volatile Dictionary<string, UpdateInstance> updateInstanceList;
        /// <summary>
        /// Keyed by field ID as a string, with fields of all instances in one dictionary; each
        /// InstanceField's instanceID links it back to its instance.
        /// </summary>
        volatile Dictionary<string, InstanceField> instanceFieldList;
        public UpdateInstanceFactory()
        {
            updateInstanceList = new Dictionary<string, UpdateInstance>();
            instanceFieldList = new Dictionary<string, InstanceField>();
            // Construction already runs the database queries that fill both caches.
            RefreshInstance();
        }
        public Dictionary<string, UpdateInstance> getList()
        {
            return updateInstanceList;
        }
        public void RefreshInstance() //warning : not thread safe
        {
            string sql = "SELECT * FROM INSTANCE WHERE NAME IS NOT NULL";
            // Both caches are emptied before reading, so rows deleted in the database disappear
            // here too; callers holding the same dictionary objects see them cleared and refilled.
            updateInstanceList.Clear();
            instanceFieldList.Clear();
            SQLiteDataReader rdr = DatabaseInstance.Instance.Query(sql);
            while (rdr.Read())
            {
                string instanceID = DatabaseInstance.Instance.FieldString(rdr, "ID");
                string instanceName = DatabaseInstance.Instance.FieldString(rdr, "name");
                string URL = DatabaseInstance.Instance.FieldString(rdr, "URL");
                string status = DatabaseInstance.Instance.FieldString(rdr, "status");
                int refreshMinutes = DatabaseInstance.Instance.FieldInt(rdr, "refresh_minutes");
                int lastRefresh = DatabaseInstance.Instance.FieldInt(rdr, "last_refresh");
                int lastUpdate = DatabaseInstance.Instance.FieldInt(rdr, "last_update");
                int minutesLeft = DatabaseInstance.Instance.FieldInt(rdr, "minutes_left");
                AddUpdateInstance(instanceID, instanceName, status, refreshMinutes, lastRefresh, lastUpdate, minutesLeft);
                // Fields are loaded while the instance reader is still open, so a further query
                // runs for each instance row.
                AddField(instanceID,instanceName, refreshMinutes, minutesLeft);
            }
            rdr.Close();
        }

        public void AddInstance(string instanceID)
        {
            // Rows returned here are added to updateInstanceList or replace existing entries,
            // while AddField adds only fields not already cached.
            string sql = DatabaseInstance.Instance.FetchInstanceByIDSQL(instanceID);
            SQLiteDataReader rdr = DatabaseInstance.Instance.Query(sql);
            while (rdr.Read())
            {
                string instanceIDFromDb = DatabaseInstance.Instance.FieldString(rdr, "ID");
                string instanceName = DatabaseInstance.Instance.FieldString(rdr, "name");
                string URL = DatabaseInstance.Instance.FieldString(rdr, "URL");
                string status = DatabaseInstance.Instance.FieldString(rdr, "status");
                int refreshMinutes = DatabaseInstance.Instance.FieldInt(rdr, "refresh_minutes");
                int lastRefresh = DatabaseInstance.Instance.FieldInt(rdr, "last_refresh");
                int lastUpdate = DatabaseInstance.Instance.FieldInt(rdr, "last_update");
                int minutesLeft = DatabaseInstance.Instance.FieldInt(rdr, "minutes_left");
                AddUpdateInstance(instanceIDFromDb, instanceName, status, refreshMinutes, lastRefresh, lastUpdate, minutesLeft);
                AddField(instanceID,instanceName, refreshMinutes, minutesLeft);
            }
            rdr.Close();
        }

        public void AddField(string instanceID, string instanceName, int refreshMinutes, int minutesLeft)
        {
            string sql = DatabaseInstance.Instance.FetchFieldByInstanceIDSQL(instanceID);
            SQLiteDataReader rdr = DatabaseInstance.Instance.Query(sql);
            while (rdr.Read())
            {
                int fieldID = DatabaseInstance.Instance.FieldInt(rdr, "id");
                string fieldName = DatabaseInstance.Instance.FieldString(rdr, "name");
                string fieldValue = DatabaseInstance.Instance.FieldString(rdr, "value");
                string fieldDate = DatabaseInstance.Instance.FieldInt(rdr, "DATE").ToString();
                string fieldURL = DatabaseInstance.Instance.FieldString(rdr, "URL");

                string sql2 = "SELECT * FROM VALUE_HISTORY WHERE FIELD_ID=" + fieldID.ToString() + " ORDER BY DATE DESC";
                SQLiteDataReader rdr2 = DatabaseInstance.Instance.Query(sql2);
                rdr2.Read();
                string valueHistory = "";
                if (rdr2.Read())
                    valueHistory = DatabaseInstance.Instance.FieldString(rdr2, "VALUE");
                rdr2.Close();

                // An already cached field keeps its old object, so AddInstance leaves existing
                // field values unchanged; they are rebuilt only after RefreshInstance clears the
                // cache.
                if (!instanceFieldList.ContainsKey(fieldID.ToString()))
                    instanceFieldList.Add(fieldID.ToString(), new InstanceField(fieldID.ToString(), instanceID, instanceName, fieldName, fieldValue, valueHistory, refreshMinutes, minutesLeft, fieldURL, fieldDate));

            }
            rdr.Close();
        }

        public void CleanFields(string instanceID)
        {
            // A new filtered dictionary is assigned, so a dictionary obtained earlier from
            // getInstanceFieldList still contains the removed fields.
            instanceFieldList = instanceFieldList.Where(inst => inst.Value.instanceID != instanceID).ToDictionary(inst => inst.Key, inst => inst.Value);
        }

        public void RemoveInstance(string instanceID)
        {

            // Matches are copied into a list first, because removing entries from the dictionary
            // while enumerating a Where query over it would throw.
            List<InstanceField> instanceList = instanceFieldList.Where(inst => inst.Value.instanceID == instanceID).Select(inst => inst.Value).ToList();
            foreach (InstanceField inst in instanceList)
            {
                instanceFieldList.Remove(inst.fieldID);
            }
            updateInstanceList.Remove(instanceID);
        }

        public Dictionary<string, InstanceField> getInstanceFieldList()
        {
            return instanceFieldList;
        }
        public InstanceField getInstanceField(string fieldID)
        {
            // Throws KeyNotFoundException for an ID that is not cached.
            return instanceFieldList[fieldID];
        }

        public void AddUpdateInstance(string id, string name, string status, int refreshMinutes, int lastRefresh, int lastUpdate, int minutesLeft)
        {
            if (updateInstanceList.ContainsKey(id))
                updateInstanceList[id] = new UpdateInstance(id, name, status, refreshMinutes, lastRefresh, lastUpdate, minutesLeft);
            else
                updateInstanceList.Add(id, new UpdateInstance(id, name, status, refreshMinutes, lastRefresh, lastUpdate, minutesLeft));
        }
    }



    /// <summary>
    /// Dispatch timer unique to an instance to manage countdowns for updating instances
    /// </summary>
    class UpdateTimer
    {
        /// <summary>
        /// Counted in whole minutes; CountDown only decrements while the result stays above 0.
        /// </summary>
        public int minutesLeft;
        public int totalMinutes;
        /// <summary>
        /// The code here sets it to "Stopped", "Waiting" or "Processing"; Processing lasts only
        /// within one CountDown call.
        /// </summary>
        public string state;
        public string instanceID;

        public DispatcherTimer minuteTimer;
        public event EventHandler processEvent;
        public event EventHandler progressEvent;
        public void CountDown(Object o, EventArgs e)
        {
            // Example: with minutesLeft 2 the first tick lowers it to 1, and the next tick,
            // finding 1 - 1 not above 0, marks Processing instead of reaching 0; until Restart
            // resets the count, later ticks at 1 do the same.
            if (minutesLeft - 1 > 0)
                minutesLeft--;
            else
                state = "Processing";
            if (state == "Processing")
            {
                // processEvent is raised while the state is still Processing, and progressEvent
                // then fires on every tick whether or not processing happened.
                processEvent(this, e);
                state = "Stopped";
            }
            progressEvent(this, e);
        }

        public UpdateTimer(string instanceID, int totalMinutes, int minutesLeft)
        {
            this.minuteTimer = new DispatcherTimer();
            // The tag lets code holding only the DispatcherTimer find the instance ID.
            this.minuteTimer.Tag = instanceID;
            this.totalMinutes = totalMinutes;

            this.minutesLeft = minutesLeft;

            this.minuteTimer.Interval = TimeSpan.FromMinutes(1);
            minuteTimer.Tick += CountDown;
            this.instanceID = instanceID;
            // The timer is created but not started; no tick happens until Start or Restart is
            // called.
            state = "Stopped";
        }

        public void Start()
        {
            this.minuteTimer.Start();
            this.state = "Waiting";
        }

        public void Restart()
        {
            if(this.state == "Waiting")
                this.minuteTimer.Stop();
            // Restarting sets minutesLeft back to the full interval, e.g. 30, and leaves the state
            // Waiting.
            this.minutesLeft = totalMinutes;
            this.minuteTimer.Start();
            this.state = "Waiting";
        }
    }

    /// <summary>
    /// One instance as the Edit tab and the instance dialog show it
    /// </summary>
    public class UpdateInstance
    {
        public string instanceId;
        public string name { get; }
        public int refreshMinutes { get; set; }
        /// <summary>
        /// Kept as text for display; the -1 passed by the new-instance dialog shows as "-1".
        /// </summary>
        public string minutesLeft { get; }
        /// <summary>
        /// Converted from the stored LAST_UPDATE integer by DatabaseInstance.ToDateTime.
        /// </summary>
        public DateTime lastUpdated { get; }

        public UpdateInstance(string id, string name, string status, int refreshMinutes, int lastRefresh, int lastUpdate, int minutesLeft)
        {
            this.instanceId = id;
            this.name = name;
            this.refreshMinutes = refreshMinutes;
            this.minutesLeft = minutesLeft.ToString();
            this.lastUpdated = DatabaseInstance.Instance.ToDateTime(lastUpdate);
        }
    }

    /// <summary>
    /// One field of an instance as a row of the View tab, or one value of its history
    /// </summary>
    public class InstanceField : INotifyPropertyChanged
    {
        public string fieldID;
        public string instanceID;
        public string url;
        public int refreshMinutes;
        public int minutesLeft;
        public string name { get; }
        public string fieldValue { get; set; }
        public string oldValue { get; set; }
        public string date { get; }
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Only writes through this property raise PropertyChanged; the constructor and direct
        /// writes to the minutesLeft field do not notify bindings.
        /// </summary>
        public int MinutesLeft
        {
            get { return minutesLeft; }
            set
            {
                minutesLeft = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("MinutesLeft"));
            }
        }

        public InstanceField(string fieldID, string instanceID, string instanceName, string fieldName, string fieldValue, string valueHistory, int refreshMinutes, int minutesLeft, string url, string date)
        {
            this.fieldID = fieldID;
            this.instanceID = instanceID;
            // Joins instance and field names with " - ", e.g. "Prices" and "Total" give "Prices -
            // Total".
            this.name = instanceName + " - " + fieldName;
            this.fieldValue = fieldValue;
            this.oldValue = valueHistory;
            this.refreshMinutes = refreshMinutes;
            this.minutesLeft = minutesLeft;
            this.url = url;
            this.date = date;
        }

        public override string ToString()
        {
            // Date followed by value, which is the text a list shows for this item when it has no
            // item template.
            return date + " " + fieldValue;
        }
    }

    /// <summary>
    /// A field being edited in the field dialog
    /// </summary>
    public class Field
    {
        public int fieldID;
        public string instanceID;
        public string xpath;
        public string Name { get; set; }
        public string URL { get; set; }
        /// <summary>
        /// Wraps the public xpath field, so the same value is reachable both as a property and as a
        /// field.
        /// </summary>
        public string XPath { get { return xpath; } set { xpath = value; } }
        public bool isDynamic { get; set; }

        public Field(int fieldID, string name, string value, string xpath, string URL, string instanceID, string isDynamic)
        {
            this.fieldID = fieldID;
            this.Name = name;
            this.xpath = xpath;
            this.URL = URL;
            this.instanceID = instanceID;
            // Only the exact text "Y" counts as dynamic; "N", null or anything else gives false.
            this.isDynamic = isDynamic == "Y";
        }
    }
}
