/*
 * xUnit tests that run against the same Updater.sqlite singleton as the program, so rows from
 * earlier runs remain; each test makes instances under fresh GUID IDs and reads back only its own
 * rows. Helpers insert instances and fields, and History reads a field's stored values newest
 * first. The tests cover page reading against a local HTTP listener, the history and field-update
 * SQL, blank-instance deletion, UpdateInstanceFactory loading and UpdateTimer's countdown.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Updater.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// Every test shares this one connection; its first access creates the database file and
        /// tables.
        /// </summary>
        static DatabaseInstance db = DatabaseInstance.Instance;

        // As NewInstance's constructor inserts the instance and its Save button names it
        static string NewInstance(string name, int refreshMinutes)
        {
            string instanceID = Guid.NewGuid().ToString();
            // Inserting only the ID leaves NAME NULL, the blank instance that
            // DeleteBlankInstanceSQL removes; a null name stops here.
            db.Execute("INSERT INTO INSTANCE (ID) VALUES ('" + instanceID + "')");
            if (name != null)
                db.Execute("update INSTANCE set NAME='" + db.EscapeCharacters(name) + "',LAST_UPDATE=" + db.ToUnixTimeStamp(DateTime.UtcNow) + ",REFRESH_MINUTES=" + refreshMinutes + " WHERE ID='" + instanceID + "'");
            return instanceID;
        }

        // As NewField's Save button inserts a field; returns its ID
        static string NewField(string instanceID, string value)
        {
            // DATE is left NULL, so InsertNewFieldHistorySQL later dates the field's first history
            // row with the current time.
            db.Execute("INSERT INTO FIELD ( XPATH, INSTANCE_ID, URL, NAME, VALUE, IS_DYNAMIC ) VALUES ('//p','" + instanceID + "','http://127.0.0.1/','Price','" + db.EscapeCharacters(value) + "' , 'N')");
            // The instance is new, so the first row read is the field just inserted; its
            // autoincremented ID is returned as text.
            var rdr = db.Query(db.FetchFieldByInstanceIDSQL(instanceID));
            rdr.Read();
            string fieldID = db.FieldInt(rdr, "ID").ToString();
            rdr.Close();
            return fieldID;
        }

        static List<string> History(string fieldID)
        {
            var values = new List<string>();
            // DATE DESC puts the newest value first; fieldID goes in unquoted, as a number.
            var rdr = db.Query("SELECT * FROM VALUE_HISTORY WHERE FIELD_ID=" + fieldID + " ORDER BY DATE DESC");
            while (rdr.Read())
                values.Add(db.FieldString(rdr, "VALUE"));
            rdr.Close();
            return values;
        }

        [Fact]
        public void ReadsTheValueThatTheXPathSelectsInAServedPage()
        {
            // Port 0 lets the system choose a free port; the probe stops at once so HttpListener
            // can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // Serves the same page to each request until Close ends the loop; the newline and
            // spaces around 42 EUR exercise the Trim.
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    var context = listener.GetContext();
                    byte[] page = Encoding.UTF8.GetBytes("<html><body><p id='price'>\n  42 EUR </p></body></html>");
                    context.Response.OutputStream.Write(page, 0, page.Length);
                    context.Response.Close();
                }
            });
            try
            {
                Assert.Equal("42 EUR", db.getXpathValue(url, "//p[@id='price']", false));
                // A page without h1 gives "", and the malformed //p[ throws inside the reader
                // thread, which also gives "".
                Assert.Equal("", db.getXpathValue(url, "//h1", false));
                Assert.Equal("", db.getXpathValue(url, "//p[", false));
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void NewFieldValueReachesItsHistoryOnce()
        {
            string fieldID = NewField(NewInstance("Shop", 5), "10");
            db.Execute(db.InsertNewFieldHistorySQL());
            // The second run finds the field already in history, so exactly one row holds 10.
            db.Execute(db.InsertNewFieldHistorySQL());
            Assert.Equal(new[] { "10" }, History(fieldID));
        }

        [Fact]
        public void ChangedValueIsStoredAndTheFactoryLoadsItWithTheOldValue()
        {
            string instanceID = NewInstance("Shop", 5);
            string fieldID = NewField(instanceID, "10");
            // A blank instance with NULL NAME, which the factory's list is checked not to contain.
            NewInstance(null, 0);
            // as RefreshValues does at a later refresh, when the page shows another value
            db.Execute(db.InsertNewFieldHistorySQL());
            // Five minutes after the first history row, which was dated now, so the new value
            // sorts first in History.
            int later = db.ToUnixTimeStamp(DateTime.Now.AddMinutes(5));
            // Escaped once and passed to both SQL builders, which embed it as given; it reads back
            // as It's 12.
            string escaped = db.EscapeCharacters("It's 12");
            db.Execute(db.UpdateInstanceTimingSQL(later, instanceID));
            db.Execute(db.UpdateFieldValueByID(fieldID, escaped, later));
            db.Execute(db.InsertHistorySQL(fieldID, escaped, later));

            Assert.Equal(new[] { "It's 12", "10" }, History(fieldID));
            var factory = new UpdateInstanceFactory();
            InstanceField field = factory.getInstanceField(fieldID);
            Assert.Equal("It's 12", field.fieldValue);
            // The previous stored value, 10, is expected as oldValue, and the date as the Unix
            // seconds in text.
            Assert.Equal("10", field.oldValue);
            Assert.Equal(later.ToString(), field.date);
            Assert.Equal(db.ToDateTime(later), factory.getList()[instanceID].lastUpdated);
            Assert.DoesNotContain(factory.getList().Values, instance => instance.name == "");
        }

        [Fact]
        public void BlankInstancesAreDeletedAndNamedOnesKept()
        {
            string blank = NewInstance(null, 0);
            string named = NewInstance("Named", 5);
            db.Execute(db.DeleteBlankInstanceSQL());
            var rdr = db.Query(db.FetchInstanceByIDSQL(blank));
            Assert.False(rdr.Read());
            rdr.Close();
            rdr = db.Query(db.FetchInstanceByIDSQL(named));
            Assert.True(rdr.Read());
            rdr.Close();
        }

        [Fact]
        public void AddInstanceLoadsANewInstanceWithNoFieldAndReloadsItWhenModified()
        {
            var factory = new UpdateInstanceFactory();
            string instanceID = NewInstance("New", 3);
            factory.AddInstance(instanceID);
            Assert.Equal("New", factory.getList()[instanceID].name);
            // Changes the row after the first load, so the second AddInstance must read it again
            // instead of keeping the loaded name and refresh minutes.
            db.Execute("update INSTANCE set NAME='Renamed',LAST_UPDATE=0,REFRESH_MINUTES=7 WHERE ID='" + instanceID + "'");
            factory.AddInstance(instanceID);
            Assert.Equal("Renamed", factory.getList()[instanceID].name);
            Assert.Equal(7, factory.getList()[instanceID].refreshMinutes);
        }

        [Fact]
        public void TimerCountsDownProcessesAtTheEndAndRestartsFromTotalMinutes()
        {
            // With 2 minutes left, the first CountDown leaves 1 without processing, and the second
            // reaches the end and raises processEvent once.
            var timer = new UpdateTimer("instance", 3, 2);
            int processed = 0;
            timer.processEvent += (o, e) => processed++;
            timer.progressEvent += (o, e) => { };
            timer.Start();
            timer.CountDown(null, EventArgs.Empty);
            Assert.Equal(1, timer.minutesLeft);
            Assert.Equal(0, processed);
            timer.CountDown(null, EventArgs.Empty);
            Assert.Equal(1, processed);
            timer.totalMinutes = 7;
            // Restart takes minutesLeft from totalMinutes, here 7, and sets state back to Waiting.
            timer.Restart();
            Assert.Equal(7, timer.minutesLeft);
            Assert.Equal("Waiting", timer.state);
            // Stops the minute timer so it does not tick after the test ends.
            timer.minuteTimer.Stop();
        }
    }
}
