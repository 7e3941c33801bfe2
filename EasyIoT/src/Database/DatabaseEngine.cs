/*
 * Logs numeric module property values to a SQLite file and serves them back as chart series.
 * AddValueToDatabase queues an event, and a worker thread started by Open drains the queue. The
 * worker maps the domain, address and property strings to integer ids through three in-memory
 * tables mirrored in the domains, addresses and properties tables, then inserts a row into
 * raw_values. A second thread periodically queues averages of buffered measurements. ReadRawValues
 * reads rows for one property under the same lock as the inserts. Open or Create must run first,
 * and Close stops both threads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.Threading;
using EasyIoT.Data;
using GenericDriver;
using Newtonsoft.Json;

namespace EasyIoT.Database
{
    public class DatabaseEngine
    {
        private SQLiteConnection _dbConnection;

        public const string DATABASE = "EasyIoTDatabase.sqlite";

        /// <summary>
        /// Guards _writeQueue together with _writeWaitHandle, so a Set from AddValueToDatabase
        /// can't be lost between the worker's Reset and its dequeue.
        /// </summary>
        private object _writeLock = new object();
        /// <summary>
        /// Held by the worker's inserts and the chart queries, which share _dbConnection.
        /// </summary>
        private object _dbLock = new object();
        /// <summary>
        /// Name-to-id caches loaded by Open. Ids start at 1 and a new name gets the largest id plus
        /// one, so 0 never names an entry and ReadRawValues treats it as never logged.
        /// </summary>
        private Hashtable _domains = new Hashtable();
        private Hashtable _properties = new Hashtable();
        private Hashtable _addresses = new Hashtable();

        private Thread _workerTask;
        private Thread _avregingTask;
        /// <summary>
        /// Loop condition for both threads; Close clears it to end them.
        /// </summary>
        private bool _isConnected = false;
        private LockedList<EasyIoT.Data.InternalEvent> _writeQueue = new LockedList<EasyIoT.Data.InternalEvent>();
        private ManualResetEvent _writeWaitHandle;
        private ManualResetEvent _stopWaitHandle;
        /// <summary>
        /// Index 0 is the write signal and index 1 the stop signal; workerThread relies on WaitAny
        /// returning 1 for stop.
        /// </summary>
        private WaitHandle[] _waitHandles;

        /// <summary>
        /// The handles exist from construction, so AddValueToDatabase can signal before Open.
        /// </summary>
        public DatabaseEngine()
        {
            _writeWaitHandle = new ManualResetEvent(false);
            _stopWaitHandle = new ManualResetEvent(false);
            _waitHandles = new WaitHandle[] { _writeWaitHandle, _stopWaitHandle };
        }


        public bool Open()
        {
            bool result = false;
            try
            {
                // Set before connecting, so the threads started below find it true.
                _isConnected = true;

                _dbConnection = new SQLiteConnection("Data Source=" + DatabaseEngine.DATABASE + ";Version=3;");
                _dbConnection.Open();

                var sql = "SELECT * FROM domains";
                var command = new SQLiteCommand(sql, _dbConnection);
                var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // Column 1 is the numeric id column (domainid, propertyid, addressid), since
                    // SELECT * returns the columns in table order. A duplicate name makes
                    // Hashtable.Add throw, and Open then returns false.
                    var item = reader["domain"];
                    _domains.Add(item, reader.GetInt32(1));
                }
                reader.Close();
                command.Dispose();

                sql = "SELECT * FROM properties";
                command = new SQLiteCommand(sql, _dbConnection);
                reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var item = reader["property"];
                    _properties.Add(item, reader.GetInt32(1));
                }
                reader.Close();
                command.Dispose();

                sql = "SELECT * FROM addresses";
                command = new SQLiteCommand(sql, _dbConnection);
                reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var item = reader["address"];
                    _addresses.Add(item, reader.GetInt32(1));
                }
                reader.Close();
                command.Dispose();

                // These are fresh, unsignaled handles, so a stop signaled by an earlier Close does
                // not end the new worker at once.
                _writeWaitHandle = new ManualResetEvent(false);
                _stopWaitHandle = new ManualResetEvent(false);
                _waitHandles = new WaitHandle[] { _writeWaitHandle, _stopWaitHandle };

                _workerTask = new Thread(workerThread);
                _workerTask.Start();

                _avregingTask = new Thread(avregingThread);
                _avregingTask.Start();
                result = true;
            }
            catch (Exception)
            {
                // On any failure Open returns false, and the caches may be partly filled.
                _workerTask = null;
            }
            return result;
        }


        public void Close()
        {
            // Stop is signaled and _isConnected cleared first. Each thread then gets up to 20 × 50
            // ms = 1 s to leave its loop before it is aborted.
            _stopWaitHandle.Set();
            _isConnected = false;
            try
            {
                for (int count = 0; _avregingTask != null && (count < 20) && _avregingTask.IsAlive; count++)
                {
                    Thread.Sleep(50);
                }
                if (_avregingTask != null && _avregingTask.IsAlive)
                {
                    _avregingTask.Abort();
                }
            }
            catch { }

            try
            {
                for (int count = 0; _workerTask != null && (count < 20) && _workerTask.IsAlive; count++)
                {
                    Thread.Sleep(50);
                }

                if (_workerTask != null && _workerTask.IsAlive)
                {
                    _workerTask.Abort();
                }
            }
            catch { }

            // Events still queued are discarded, not written.
            _writeQueue.Clear();
            _workerTask = null;
            _avregingTask = null;
            _dbConnection.Close();
        }

        /// <summary>
        /// Rebuilds the database from scratch. It stops the running threads, empties the caches,
        /// writes the schema into a new file and calls Open, which finds the lookup tables empty
        /// and starts the threads again.
        /// </summary>
        public void Create()
        {
            if (_isConnected)
            {
                Close();
            }

            _domains.Clear();
            _properties.Clear();
            _addresses.Clear();
            GC.Collect();

            // The new file replaces any database at this path, so all logged values are lost.
            SQLiteConnection.CreateFile(DATABASE);

            _dbConnection = new SQLiteConnection("Data Source=" + DatabaseEngine.DATABASE + ";Version=3;");
            _dbConnection.Open();

            // timestamp is declared integer, so the quoted numbers the worker inserts are stored
            // as integers and compare numerically in ReadRawValues.
            string sql = "create table raw_values (id INTEGER PRIMARY KEY AUTOINCREMENT, domain integer, address integer, property integer, timestamp integer, value string)";
            SQLiteCommand command = new SQLiteCommand(sql, _dbConnection);
            command.ExecuteNonQuery();

            // Serves the per-property filters in ReadRawValues.
            sql = "CREATE INDEX idx_raw_values ON raw_values(domain, address, property)";
            command = new SQLiteCommand(sql, _dbConnection);
            command.ExecuteNonQuery();

            sql = "create table domains (id INTEGER PRIMARY KEY AUTOINCREMENT, domainid integer, domain string)";
            command = new SQLiteCommand(sql, _dbConnection);
            command.ExecuteNonQuery();

            sql = "create table addresses (id INTEGER PRIMARY KEY AUTOINCREMENT, addressid integer, address string)";
            command = new SQLiteCommand(sql, _dbConnection);
            command.ExecuteNonQuery();

            sql = "create table properties (id INTEGER PRIMARY KEY AUTOINCREMENT, propertyid integer, property string)";
            command = new SQLiteCommand(sql, _dbConnection);
            command.ExecuteNonQuery();

            _dbConnection.Close();

            Open();
        }

        /// <summary>
        /// Returns at once. The write happens later on the worker thread, and only if the value
        /// parses as a float.
        /// </summary>
        public void AddValueToDatabase(InternalEvent internalEvent)
        {
            lock (_writeLock)
            {
                _writeQueue.Add(internalEvent);
                _writeWaitHandle.Set();
            }
        }

        /// <summary>
        /// Returns an empty string, not JSON, when no module matches domain and address or the
        /// module lacks the property. Otherwise the object holds label (module description, a
        /// comma, then label), the echoed arguments and lines.steps. Its data field is an array of
        /// [milliseconds since the epoch, value] pairs that ends with the live value at the current
        /// time.
        /// </summary>
        public string ReadRawValues(string domain, string address, string property, string mode, string label, bool steps)
        {
            var response = new System.Text.StringBuilder();

            // A missing key makes the Hashtable return null, the cast throws, and the id stays 0.
            int domainId = 0;
            try
            {
                domainId = (int)_domains[domain];
            }
            catch { }

            int addressId = 0;
            try
            {
                addressId = (int)_addresses[address];
            }
            catch { }

            int propertyId = 0;
            try
            {
                propertyId = (int)_properties[property];
            }
            catch { }

            var module = Modules.Instance.ModuleList.Find(mc => mc.Domain == domain && mc.Address == address);
            if (module == null)
                return response.ToString();
            var parameter = module.FindProperty(property);
            if (parameter == null)
                return response.ToString();

            response.Append("{");
            response.Append("\"label\": " + JsonConvert.ToString(module.Description + "," + label));
            response.Append(",\"domain\": " + JsonConvert.ToString(domain));
            response.Append(",\"address\": " + JsonConvert.ToString(address));

            response.Append(",\"property\": " + JsonConvert.ToString(property));
            response.Append(",\"mode\": " + JsonConvert.ToString(mode));

            response.Append(",\"lines\": { \"steps\": " + steps.ToString().ToLower() + " }");

            var databaseResponse = new System.Text.StringBuilder();

            // Nothing has been logged for this property, so data comes from the current value
            // alone. It gets one point at the later of the window start and the last update, plus
            // the closing point added below. For mode Day with an update three days ago, the first
            // point sits at now minus one day.
            if (domainId == 0 || addressId == 0 || propertyId == 0)
            {
                if (mode == "Day")
                {
                    if (parameter.UpdateTime < DateTime.UtcNow.AddDays(-1.0))
                        databaseResponse.Append("[" + GetJavascriptTimestamp(DateTime.UtcNow.AddDays(-1.0)) + ", " + parameter.Value.Replace(",", "") + "],");
                    else
                        databaseResponse.Append("[" + GetJavascriptTimestamp(parameter.UpdateTime) + ", " + parameter.Value.Replace(",", "") + "],");
                }
                else if (mode == "Week")
                {
                    if (parameter.UpdateTime < DateTime.UtcNow.AddDays(-7.0))
                        databaseResponse.Append("[" + GetJavascriptTimestamp(DateTime.UtcNow.AddDays(-7.0)) + ", " + parameter.Value.Replace(",", "") + "],");
                    else
                        databaseResponse.Append("[" + GetJavascriptTimestamp(parameter.UpdateTime) + ", " + parameter.Value.Replace(",", "") + "],");
                }
                else if (mode == "Month")
                {
                    if (parameter.UpdateTime < DateTime.UtcNow.AddDays(-30.0))
                        databaseResponse.Append("[" + GetJavascriptTimestamp(DateTime.UtcNow.AddDays(-30.0)) + ", " + parameter.Value.Replace(",", "") + "],");
                    else
                        databaseResponse.Append("[" + GetJavascriptTimestamp(parameter.UpdateTime) + ", " + parameter.Value.Replace(",", "") + "],");
                }
                else
                {
                    databaseResponse.Append("[" + GetJavascriptTimestamp(parameter.UpdateTime) + ", " + parameter.Value.Replace(",", "") + "],");
                }
            }
            else lock (_dbLock)
            {
                long logFromTimestamp = 0;
                // Day, Week and Month set the window start to 1, 7 or 30 days back. Any other mode
                // leaves 0, which skips the seed query and returns every row.
                if (mode == "Day")
                {
                    logFromTimestamp = GetJavascriptTimestamp(DateTime.UtcNow.AddDays(-1.0));
                }
                else if (mode == "Week")
                {
                    logFromTimestamp = GetJavascriptTimestamp(DateTime.UtcNow.AddDays(-7.0));
                }
                else if (mode == "Month")
                {
                    logFromTimestamp = GetJavascriptTimestamp(DateTime.UtcNow.AddDays(-30.0));
                }

                if (logFromTimestamp != 0)
                {
                    // Fetches the last row inserted at or before the window start and plots it at
                    // the start itself, so the line begins at the window edge with the value in
                    // force then.
                    string sql = "SELECT timestamp, value FROM raw_values where " +
                                 "domain=" + domainId +
                                 " and address=" + addressId +
                                 " and property=" + propertyId +
                                 " and timestamp <= " + logFromTimestamp +
                                 " order by id desc LIMIT 1;";

                    var command = new SQLiteCommand(sql, _dbConnection);
                    var reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        // NaN is not a JSON number, so such rows are left out.
                        if (reader[1].ToString() != "NaN")
                            databaseResponse.Append("[" + logFromTimestamp + ", " + reader[1] + "],");
                    }
                    reader.Close();
                    command.Dispose();
                }

                string sql2 = "SELECT timestamp, value FROM raw_values where " +
                             "domain=" + domainId +
                             " and address=" + addressId +
                             " and property=" + propertyId;

                if (logFromTimestamp != 0)
                {
                    sql2 += " and timestamp > " + logFromTimestamp;
                }

                sql2 += ";";

                var command2 = new SQLiteCommand(sql2, _dbConnection);
                var reader2 = command2.ExecuteReader();
                while (reader2.Read())
                {
                    if (reader2[1].ToString() != "NaN")
                        databaseResponse.Append("[" + reader2.GetInt64(0) + ", " + reader2[1] + "],");
                }
                reader2.Close();
                command2.Dispose();
            }

            // Closes the series with the live value at the current time. Commas are stripped here
            // and in the worker, because a comma would split the pair into extra array elements.
            databaseResponse.Append("[" + GetJavascriptTimestamp(DateTime.UtcNow) + ", " + parameter.Value.Replace(",", "") + "],");
            // Drops the trailing comma after the last pair; data always holds at least this
            // closing pair.
            databaseResponse.Remove(databaseResponse.Length - 1, 1);

            response.Append(", \"data\": [" + databaseResponse.ToString() + "]}");
            return response.ToString();
        }

        /// <summary>
        /// Returns milliseconds since the Unix epoch: the epoch's ticks are subtracted and the rest
        /// divided by 10,000 ticks per millisecond, so one second after the epoch gives 1000. The
        /// input's Kind is not looked at, and the callers here pass UTC times.
        /// </summary>
        public static long GetJavascriptTimestamp(System.DateTime input)
        {
            TimeSpan span = new TimeSpan(DateTime.Parse("1/1/1970").Ticks);
            DateTime time = input.Subtract(span);
            return (time.Ticks / 10000);
        }

        private void avregingThread()
        {
            // Invariant culture makes measurmentSum.ToString() write a dot decimal point, which
            // float.TryParse in the worker reads back.
            System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;

            int relaxCounter = 0;
            while (_isConnected)
            {
                // relaxCounter is reset right after this test, so the test always holds and each
                // pass sleeps 100 ms.
                if (relaxCounter++ < 10)
                {
                    Thread.Sleep(100);
                }
                relaxCounter = 0;

                try
                {
                    foreach (var module in Modules.Instance.ModuleList)
                    {
                        foreach (var property in module.Properties)
                        {
                            if (property.LogToDatabase)
                            {
                                // AvreageInterval is in minutes, as it is compared with
                                // TotalMinutes; 0 or less turns averaging off for the property.
                                if (property.AvreageInterval > 0)
                                {
                                    TimeSpan diff = DateTime.UtcNow - property.LastDbWrite;
                                    if (diff.TotalMinutes > property.AvreageInterval)
                                    {
                                        // The time is stamped even when there are too few samples,
                                        // so the next check waits a full interval again.
                                        property.LastDbWrite = DateTime.UtcNow;
                                        // With one sample or none, nothing is written.
                                        if (property.Measurments.Count > 1)
                                        {
                                            float measurmentSum = 0;
                                            int measurmentCount = 0;
                                            foreach (var sample in property.Measurments)
                                            {
                                                float measurment = 0;
                                                if (float.TryParse(sample, out measurment))
                                                {
                                                    measurmentSum += measurment;
                                                    measurmentCount++;
                                                }
                                            }
                                            // Only samples that parse are averaged: "20", "22" and
                                            // "x" give 42 / 2 = 21. If none parse, 0 is written.
                                            if (measurmentCount > 0)
                                            {
                                                measurmentSum = measurmentSum / measurmentCount;
                                            }

                                            // The newest sample is kept, so it also counts toward
                                            // the next interval's average.
                                            var lastMeasrument = property.Measurments[property.Measurments.Count - 1];
                                            property.Measurments.Clear();
                                            property.Measurments.Add(lastMeasrument);
                                            // The worker stores this row with the property's
                                            // UpdateTime, not the time of averaging.
                                            AddValueToDatabase(
                                                    new EasyIoT.Data.InternalEvent
                                                    {
                                                        Module = module,
                                                        Parameter = property,
                                                        ChangeData = new DriverPropertyChangedData()
                                                        {
                                                            Domain = module.Domain,
                                                            Address = module.Address,
                                                            Property = property.Name,
                                                            Value = measurmentSum.ToString()
                                                        }
                                                    }
                                                );
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Drains the queue one event at a time. It waits up to 1 s for the write or stop signal,
        /// takes the head of the queue under _writeLock and writes it under _dbLock. Values that
        /// don't parse as a float are dropped without a row.
        /// </summary>
        private void workerThread()
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;

            string sql;
            InternalEvent ev = null;
            SQLiteCommand command;

            while (_isConnected)
            {
                int ret = WaitHandle.WaitAny(_waitHandles, 1000);
                // Draining stops only when WaitAny reports the stop handle. A timeout still
                // drains, so an event whose signal was missed is written within about a second.
                while (_writeQueue.Count > 0 && ret != 1)
                {
                    ev = null;
                    lock (_writeLock)
                    {
                        // Reset comes before the dequeue under the same lock, so an event added
                        // after it sets the handle again and is not missed.
                        _writeWaitHandle.Reset();
                        if (_writeQueue.Count > 0)
                        {
                            ev = _writeQueue[0];
                            _writeQueue.RemoveAt(0);
                        }
                    }

                    if (ev != null)
                    {
                        lock (_dbLock)
                        {
                            float value = 0;
                            if (float.TryParse(ev.ChangeData.Value, out value))
                            {

                                int domainId = 0;
                                try
                                {
                                    // An unknown name makes the cast of the null lookup throw. The
                                    // catch then gives it the largest id plus one (3 when ids 1
                                    // and 2 exist, 1 for an empty cache) and stores it in both the
                                    // cache and the table. Properties and addresses follow the
                                    // same scheme.
                                    domainId = (int)(_domains[ev.Module.Domain]);
                                }
                                catch (Exception)
                                {
                                    int maxDomain = 0;
                                    foreach (DictionaryEntry entry in _domains)
                                    {
                                        maxDomain = Math.Max(maxDomain, (int)entry.Value);
                                    }
                                    maxDomain = maxDomain + 1;
                                    _domains.Add(ev.Module.Domain, maxDomain);
                                    domainId = maxDomain;
                                    sql = "INSERT INTO domains (domainid, domain) VALUES (" + domainId + ", @domain);";
                                    command = new SQLiteCommand(sql, _dbConnection);
                                    command.Parameters.AddWithValue("@domain", ev.Module.Domain);
                                    command.ExecuteNonQuery();
                                }

                                int propertyId = 0;
                                try
                                {
                                    propertyId = (int)(_properties[ev.Parameter.Name]);
                                }
                                catch
                                {
                                    int maxProperty = 0;
                                    foreach (DictionaryEntry entry in _properties)
                                    {
                                        maxProperty = Math.Max(maxProperty, (int)entry.Value);
                                    }
                                    maxProperty = maxProperty + 1;
                                    _properties.Add(ev.Parameter.Name, maxProperty);
                                    propertyId = maxProperty;
                                    sql = "INSERT INTO properties (propertyid, property) VALUES (" + propertyId + ", @property);";
                                    command = new SQLiteCommand(sql, _dbConnection);
                                    command.Parameters.AddWithValue("@property", ev.Parameter.Name);
                                    command.ExecuteNonQuery();
                                }

                                int addressId = 0;
                                try
                                {
                                    addressId = (int)(_addresses[ev.Module.Address]);
                                }
                                catch
                                {
                                    int maxAddress = 0;
                                    foreach (DictionaryEntry entry in _addresses)
                                    {
                                        maxAddress = Math.Max(maxAddress, (int)entry.Value);
                                    }
                                    maxAddress = maxAddress + 1;
                                    _addresses.Add(ev.Module.Address, maxAddress);
                                    addressId = maxAddress;
                                    sql = "INSERT INTO addresses (addressid, address) VALUES (" + addressId + ", @address);";
                                    command = new SQLiteCommand(sql, _dbConnection);
                                    command.Parameters.AddWithValue("@address", ev.Module.Address);
                                    command.ExecuteNonQuery();
                                }

                                // The timestamp is the property's UpdateTime in milliseconds since
                                // the epoch, inserted as quoted text that the integer column
                                // converts.
                                string valToLog = ev.ChangeData.Value.Replace(",", "");
                                sql = "INSERT INTO raw_values (domain, address, property, timestamp, value) VALUES (" 
                                    + domainId + ", "
                                    + addressId + ","
                                    + propertyId + ",'"
                                    + GetJavascriptTimestamp(ev.Parameter.UpdateTime)
                                    + "', @value);";
                                command = new SQLiteCommand(sql, _dbConnection);
                                command.Parameters.AddWithValue("@value", valToLog);
                                command.ExecuteNonQuery();
                            }
                        }
                    }
                }
            }
        }
    }
}
