/*
 * Keeps one open SQLite connection to Updater.sqlite in the program's base directory, creating the
 * INSTANCE, FIELD and VALUE_HISTORY tables on first use, and builds the SQL strings that callers
 * pass back to Execute or Query. Text is put inside the SQL with its single quotes doubled by
 * EscapeCharacters, and times are stored as whole Unix seconds through ToUnixTimeStamp and
 * ToDateTime. getXpathValue fetches a page on its own STA thread and returns the text an XPath
 * selects, which callers then store through the field-update and history SQL.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using HtmlAgilityPack;

namespace Updater
{
    /// <summary>
    /// Single connection to the database file beside the program, with the SQL that the windows hand to Execute and Query
    /// </summary>
    class DatabaseInstance
    {
        static DatabaseInstance instance;
        /// <summary>
        /// Origin for stored times: a time 90 seconds after it converts to 90, and 90 converts back
        /// to that time.
        /// </summary>
        static readonly DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        SQLiteConnection connection;

        /// <summary>
        /// The first get opens the connection and creates the tables; every later get returns that
        /// same object.
        /// </summary>
        public static DatabaseInstance Instance
        {
            get
            {
                if (instance == null)
                    instance = new DatabaseInstance();
                return instance;
            }
        }

        DatabaseInstance()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater.sqlite");
            connection = new SQLiteConnection("Data Source=" + path);
            connection.Open();
            // IF NOT EXISTS keeps rows from earlier runs. FIELD.ID autoincrements, and
            // VALUE_HISTORY rows point to it through FIELD_ID.
            Execute("CREATE TABLE IF NOT EXISTS INSTANCE (ID TEXT PRIMARY KEY, NAME TEXT, URL TEXT, STATUS TEXT, REFRESH_MINUTES INTEGER, LAST_REFRESH INTEGER, LAST_UPDATE INTEGER, MINUTES_LEFT INTEGER)");
            Execute("CREATE TABLE IF NOT EXISTS FIELD (ID INTEGER PRIMARY KEY AUTOINCREMENT, INSTANCE_ID TEXT, NAME TEXT, VALUE TEXT, XPATH TEXT, URL TEXT, IS_DYNAMIC TEXT, DATE INTEGER)");
            Execute("CREATE TABLE IF NOT EXISTS VALUE_HISTORY (FIELD_ID INTEGER, VALUE TEXT, DATE INTEGER)");
        }

        /// <summary>
        /// The returned reader works over the shared connection; the caller reads it and closes it,
        /// as the tests do before their next query.
        /// </summary>
        public SQLiteDataReader Query(string sql)
        {
            SQLiteCommand command = new SQLiteCommand(sql, connection);
            return command.ExecuteReader();
        }

        public void Execute(string sql)
        {
            using (SQLiteCommand command = new SQLiteCommand(sql, connection))
                command.ExecuteNonQuery();
        }

        public string FieldString(SQLiteDataReader reader, string column)
        {
            object value = reader[column];
            // A NULL column, such as an unnamed instance's NAME, comes back as "", so callers
            // can't tell NULL from an empty string.
            return value == DBNull.Value ? "" : value.ToString();
        }

        public int FieldInt(SQLiteDataReader reader, string column)
        {
            object value = reader[column];
            // NULL gives 0. SQLite returns INTEGER columns as 64-bit values, and Convert.ToInt32
            // throws OverflowException for one outside the int range.
            return value == DBNull.Value ? 0 : Convert.ToInt32(value);
        }

        public string EscapeCharacters(string text)
        {
            // Doubling quotes lets the text sit inside a '...' literal: It's 12 becomes It''s 12
            // and is stored as It's 12. A null text throws NullReferenceException.
            return text.Replace("'", "''");
        }

        public int ToUnixTimeStamp(DateTime time)
        {
            // Converting to UTC first keeps the stored seconds independent of the local zone; the
            // cast drops fractions, so 90.7 seconds past the epoch stores 90.
            return (int)(time.ToUniversalTime() - unixEpoch).TotalSeconds;
        }

        public DateTime ToDateTime(int unixTime)
        {
            // Inverse of ToUnixTimeStamp, given back in local time.
            return unixEpoch.AddSeconds(unixTime).ToLocalTime();
        }

        /// <summary>
        /// Trimmed text of the first node that the XPath selects in the page, "" when nothing is read.
        /// A dynamic page is rendered in the browser control, which needs an STA thread.
        /// </summary>
        public string getXpathValue(string url, string xpath, bool isDynamic)
        {
            string value = "";
            // The lambda writes the captured value, and Join below makes the caller wait until the
            // thread ends, so the return sees the final value. Any exception, such as an
            // unreachable page or a malformed XPath like //p[, leaves value as "".
            Thread reader = new Thread(() =>
            {
                try
                {
                    HtmlWeb web = new HtmlWeb();
                    HtmlDocument document = isDynamic ? web.LoadFromBrowser(url) : web.Load(url);
                    HtmlNode node = document.DocumentNode.SelectSingleNode(xpath);
                    if (node != null)
                        value = node.InnerText.Trim();
                }
                catch (Exception)
                {
                }
            });
            // The apartment state must be set before Start; the browser control behind
            // LoadFromBrowser needs STA.
            reader.SetApartmentState(ApartmentState.STA);
            reader.Start();
            reader.Join();
            return value;
        }

        public string DeleteBlankInstanceSQL()
        {
            return "DELETE FROM INSTANCE WHERE NAME IS NULL";
        }

        public string FetchInstanceByIDSQL(string instanceID)
        {
            return "SELECT * FROM INSTANCE WHERE ID='" + EscapeCharacters(instanceID) + "'";
        }

        public string FetchFieldByInstanceIDSQL(string instanceID)
        {
            return "SELECT * FROM FIELD WHERE INSTANCE_ID='" + EscapeCharacters(instanceID) + "'";
        }

        public string InsertNewFieldHistorySQL()
        {
            // Copies each FIELD row that has no VALUE_HISTORY row yet, dated by its DATE or, when
            // DATE is NULL, by the time this string was built; a second run adds nothing.
            return "INSERT INTO VALUE_HISTORY (FIELD_ID, VALUE, DATE) SELECT ID, VALUE, IFNULL(DATE, " + ToUnixTimeStamp(DateTime.Now) + ") FROM FIELD WHERE ID NOT IN (SELECT FIELD_ID FROM VALUE_HISTORY)";
        }

        public string UpdateMinutesLeftSQL(string instanceID, int minutesLeft)
        {
            return "UPDATE INSTANCE SET MINUTES_LEFT=" + minutesLeft + " WHERE ID='" + EscapeCharacters(instanceID) + "'";
        }

        public string UpdateLastUpdateSQL(DateTime time)
        {
            // There is no WHERE clause, so LAST_REFRESH is set on every INSTANCE row.
            return "UPDATE INSTANCE SET LAST_REFRESH=" + ToUnixTimeStamp(time);
        }

        public string UpdateInstanceTimingSQL(int unixTime, string instanceID)
        {
            return "UPDATE INSTANCE SET LAST_UPDATE=" + unixTime + " WHERE ID='" + EscapeCharacters(instanceID) + "'";
        }

        public string UpdateFieldValueByID(string fieldID, string escapedValue, int unixTime)
        {
            // escapedValue goes in as given and must already have passed through EscapeCharacters;
            // only fieldID is escaped here, and escaping the value twice would store doubled
            // quotes.
            return "UPDATE FIELD SET VALUE='" + escapedValue + "', DATE=" + unixTime + " WHERE ID='" + EscapeCharacters(fieldID) + "'";
        }

        public string InsertHistorySQL(string fieldID, string escapedValue, int unixTime)
        {
            // As in UpdateFieldValueByID, the value must arrive escaped. The quoted ID is stored
            // as a number because FIELD_ID has INTEGER affinity.
            return "INSERT INTO VALUE_HISTORY (FIELD_ID, VALUE, DATE) VALUES ('" + EscapeCharacters(fieldID) + "', '" + escapedValue + "', " + unixTime + ")";
        }
    }
}
