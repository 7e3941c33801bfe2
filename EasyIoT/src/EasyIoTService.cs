/*
 * Hosts the home-automation server: the constructor loads XML configuration from the "config"
 * folder under the application base directory, creates the hardware driver instances, opens the
 * database and loads modules and automation programs, then starts the HTTP and optional SMS front
 * ends. Driver property changes flow from driverPropertyChangedAction into processModuleEvent,
 * which updates the module parameter, records a recent event, may write to the database and queues
 * automation work on the thread pool. Web requests under "Api/EasyIoT" are routed to the Config,
 * Events or Control handlers, and SMS messages go to the SMS handler. Two background threads share
 * the _isrunning flag with Shutdown: one starts automation after a delay and one polls for
 * updates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

using System.Xml.Serialization;
using System.IO;
using System.Xml;
using System.Net.NetworkInformation;

using WebGateway;
using SMSGateway;

using GenericDriver;
using EasyIoT.Data;
using EasyIoT.Automation;
using EasyIoT.Database;
using EasyIoT.Service.Handler;
using EasyIoT.Utility;

using System.Threading;
using System.Reflection;
using System.Globalization;
using Newtonsoft.Json;
using SystemLogger;


namespace EasyIoT
{
    /// <summary>
    /// Everything it owns (drivers, groups, services, engines) is created in the constructor, so an
    /// instance is fully running once construction returns, and Shutdown is the only way to stop
    /// it.
    /// </summary>
    public class EasyIoTService
    {
        /// <summary>
        /// File name only; loadGroups and SaveGroups combine it with the base directory and the
        /// "config" subfolder.
        /// </summary>
        private const string GROUPS_FILE = "groups.xml";
        // store x last events
        private const int EVENT_QUEUE_SIZE = 100;
        /// <summary>
        /// Read by loadSystemConfig and rewritten in full by SaveSystemConfig in the same "config"
        /// folder.
        /// </summary>
        private const string SYSTEMCONFIG_FILE = "systemconfig.xml";


        /// <summary>
        /// Holds the defaults from new SystemConfig() if the file cannot be read; the web, SMS and
        /// driver settings are all read from it.
        /// </summary>
        private SystemConfig _sysConfig;
        /// <summary>
        /// loadGroups replaces this reference with the deserialized list, so callers holding the
        /// old list from Groups will not see reloaded data.
        /// </summary>
        private List<Group> _groups;  
        
        /// <summary>
        /// Each driver is found by its Domain string, and GetDriver, SaveSystemConfig and the
        /// constructor's enable loop all use the first match.
        /// </summary>
        private List<DriverInterface> _driverInstanes;

        /// <summary>
        /// Capped at EVENT_QUEUE_SIZE entries by AddEvent; web-interface events are never stored
        /// here.
        /// </summary>
        private LockedList<Event> _recentEvents;
        private AutomationEngine _automationEngine;
        private DatabaseEngine _databaseEngine;
        
        // state flag
        private bool _isrunning;
        
        // thread that will ... wait for some time and than try to start the automatiion
        private Thread _starterTask;
        
        /// <summary>
        /// Keeps running its loop until Shutdown clears _isrunning; it checks the flag every 500
        /// ms.
        /// </summary>
        private Thread _pingVersionTask;

        /// <summary>
        /// The three web handlers and the SMS handler receive this service in their constructors,
        /// so they can call back into its public members.
        /// </summary>
        private Config _wshConfig;
        private Events _wshEvents;
        private Control _wshControl;
        private SMSHandler _smsControl;

        /// <summary>
        /// Configured from _sysConfig.WebInterface and started in the constructor; Shutdown stops
        /// it and then sets it to null.
        /// </summary>
        private WebService _httpService;
        /// <summary>
        /// Always created, but only started when SmsGateway.Enabled is set; the received-message
        /// handler is attached either way.
        /// </summary>
        private SMSService _smsService;


        /// <summary>
        /// Returns the configuration's own list, so changes made through it are written out by the
        /// next SaveSystemConfig.
        /// </summary>
        public List<Driver> Drivers
        {
            get
            {
                return _sysConfig.Drivers;
            }
        }

        public List<Group> Groups 
        { 
            get 
            { 
                return _groups; 
            } 
        }

        public AutomationEngine AutomationEngine
        {
            get
            {
                return _automationEngine;
            }
        }

        public DatabaseEngine DatabaseEngine
        {
            get
            {
                return _databaseEngine;
            }
        }

        public SystemConfig SystemConfig
        {
            get
            {
                return _sysConfig;
            }
            set
            {
                _sysConfig = value;
            }
        }

        public SMSService SMSService
        {
            get { return _smsService;}
            set { _smsService = value;}
        }


        /// <summary>
        /// A plain auto-property with no other use in this class.
        /// </summary>
        public bool DebugMode
        {
            get;
            set;
        }

        object driverInstanceLock = new object();

        /*
         * Constructor
         */

        public EasyIoTService()
        {
            // Set before the worker threads start, so their loops run until Shutdown clears it.
            _isrunning = true;

            _wshConfig = new Config(this);
            _wshEvents = new Events(this);
            _wshControl = new Control(this);
            _smsControl = new SMSHandler(this);

            _groups = new List<Group>();

            _recentEvents = new LockedList<Event>();
    
            _driverInstanes = new List<DriverInterface>();

            _automationEngine = new AutomationEngine(this);

            _databaseEngine = new DatabaseEngine();

            // Creates the log, config and programs folders under the base directory first, because
            // later loads and saves assume they exist.
            createSubfolder("log");
            createSubfolder("config");
            createSubfolder("programs");
          

            // load config ---------------------------------------------
            loadSystemConfig();

            // On first run or with an empty id a new GUID is stored and saved right away. At this
            // point no driver instances exist yet, so the enable-state sync inside
            // SaveSystemConfig finds no matching instance and leaves every Enabled flag as loaded.
            if (_sysConfig.ServerId == "" || _sysConfig.ServerId == null)
            {
                _sysConfig.ServerId = Guid.NewGuid().ToString();
                SaveSystemConfig();
            }

            if ( true )
            {
                // Five driver instances are created in this fixed order; the order matters because
                // GetDriver returns the first instance with a matching Domain.
                MySensorsDriver.MySensors mysensorsInstance = new MySensorsDriver.MySensors();
                _driverInstanes.Add(mysensorsInstance);
            }
            
			if ( true ) {

                RPiGPIODriver.RPiGPIO rpigpioInstance = new RPiGPIODriver.RPiGPIO();
                _driverInstanes.Add(rpigpioInstance);
            }

			if (true)
			{

				Esp8266Driver.Esp8266 esp8266Instance = new Esp8266Driver.Esp8266();
				_driverInstanes.Add(esp8266Instance);
			}

            if ( true ) {

                VirtualDriver.Virtual virtualInstance = new VirtualDriver.Virtual();
                _driverInstanes.Add(virtualInstance);
            }

            if ( true ) {

                MQTTClientDriver.MQTTClient mqttInstance = new MQTTClientDriver.MQTTClient();
                _driverInstanes.Add(mqttInstance);
            }


            // load individual settings
            foreach (DriverInterface driver in _driverInstanes)
            {
                // Each driver loads its own settings before the event hookup, and every property
                // change it reports afterwards arrives in driverPropertyChangedAction.
                driver.LoadConfig();
                driver.DriverPropertyChangedEvent+=new Action<DriverPropertyChangedData>(driverPropertyChangedAction);
            }
  

            // The database is opened before modules and automation load, because
            // processModuleEvent may write to it as soon as a driver raises an event.
            _databaseEngine.Open();

            // Clearing first means that if loadGroups fails, the list is left empty rather than
            // holding stale entries.
            _groups.Clear();
            loadGroups();

            // The shared Modules singleton is cleared and reloaded; driverPropertyChangedAction
            // finds modules in it by domain and address.
            Modules.Instance.Clear();
            Modules.Instance.LoadModules();
            
            _automationEngine.Load();

            // create http service
            _httpService = new WebService();
            _smsService = new SMSService();
        
            // All SMS settings are copied from the configuration before Start, so the port and
            // baud rate must already be set here.
            _httpService.Config(_sysConfig.WebInterface);
            _smsService.PortName = _sysConfig.SmsGateway.PortName;
            _smsService.BaudRate = _sysConfig.SmsGateway.BaudRate;
            _smsService.AlowedSender = _sysConfig.SmsGateway.AlowedSender;
            _smsService.DebugMode = _sysConfig.SmsGateway.DebugMode;
            _smsService.SMSCharRegex = _sysConfig.SmsGateway.SMSCharRegex;
            _smsService.SMSShortcutCollection = _sysConfig.SmsGateway.SMSShortcutCollection;


            // Every request the web service does not handle itself goes to
            // httpService_ServiceRequestProcess.
            _httpService.CustomRequestProcess += new WebService.WebServiceCustomRequestEventHandler(httpService_ServiceRequestProcess);
            _httpService.Start();

            _smsService.ShortMessageReceivedEvent += new Action<ShortMessage>(smsService_ShortMessageReceivedEvent);
         
            if (_sysConfig.SmsGateway.Enabled)
            {
                _smsService.Start();
            }

			// Creates a native radio handle with the given pin and channel arguments, calls begin
			// on it, then deletes it before going on; the handle is not kept.
			IntPtr radio = MySensorsDriver.RF24_wrap.new_RF24_2(/*p_ce*/ 25, /*p_cs*/ 8, /*p_channel*/32);
			MySensorsDriver.RF24_wrap.RF24_begin(radio);
			MySensorsDriver.RF24_wrap.delete_RF24(radio);
            
            // update startup drivers
            foreach (Driver drv in _sysConfig.Drivers)
            {
                // Only domains listed in the configuration are touched. For example, a "Virtual"
                // entry with Enabled false calls SetIsEnabled("0") on the Virtual instance, while
                // an instance whose domain has no entry keeps the state from its own LoadConfig.
                DriverInterface driverInstance = _driverInstanes.Find(d => d.Domain == drv.Domain);

                if (driverInstance != null)
                {
                    if (drv.Enabled)
                    {
                        driverInstance.SetIsEnabled("1");
                    }
                    else
                    {
                        driverInstance.SetIsEnabled("0");
                    }
                }
            }

            // start automation chain only after 1 minut from service start
            // this to give time drivers to load all devices
            _starterTask = new Thread(new ThreadStart(starterThread));
            // Starting automation later lets drivers report their devices first; see
            // starterThread.
            _starterTask.Start();


            // periodically check for new version of application
            _pingVersionTask = new Thread(new ThreadStart(pingVersionThread));
            // Runs for the whole service lifetime alongside the starter thread.
            _pingVersionTask.Start();
        }

        /*
         * Thread that periodically check if new version of easyiot is aviable
         */
        private void pingVersionThread()
        {
            // Invariant culture keeps number and date formatting on this thread independent of the
            // host locale.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            
            DateTime checkTime = System.DateTime.Now;
            // Sends one start query with the server id at launch; the response and any error are
            // ignored because Get returns "" on failure.
            Get("http://updates.example/api/start.php?serverid=" + _sysConfig.ServerId);
            

            while (_isrunning)
            {
                // The loop wakes every 500 ms but sends the version query only once 24 hours have
                // passed since the last one, so Shutdown ends the thread within about half a
                // second.
                if ((System.DateTime.Now - checkTime).TotalHours >= 24)
                {
                    checkTime = System.DateTime.Now;
                    Get("http://updates.example/api/version.php?serverid=" + _sysConfig.ServerId);
                }
                Thread.Sleep(500);
            }
        }

        /*
         * Helper 'get' function to query http request
         */
        public string Get(string url)
        {
            // Any exception (DNS, connection, HTTP error status) is swallowed and "" is returned,
            // so callers cannot tell a failure apart from an empty body.
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                var response = (HttpWebResponse)request.GetResponse();
                var receiveStream = response.GetResponseStream();
                var readStream = new StreamReader(receiveStream);

                string result = readStream.ReadToEnd();

                readStream.Close();
                receiveStream.Close();

                return result;
            }
            catch (Exception)
            {
            }

            return "";
        }

        /*
         * Wait 60 seconds before reevaluating automation
         * Automation programs needs some inputs to evaluate rather than allways
         * runing from the start even if no device has been connected.
         */
        private void starterThread()
        {
            // Invariant culture keeps number and date formatting on this thread independent of the
            // host locale.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            int i = 0;
            // 120 sleeps of 500 ms give a 60 second delay, and checking _isrunning each round lets
            // Shutdown cancel the wait within half a second.
            while (i++ < 120 && _isrunning)
            {
                System.Threading.Thread.Sleep(500);
            }
            // Checked again so that a shutdown during the wait does not start automation after the
            // engine has been stopped.
            if (_isrunning)
            {
                // start automation
                _automationEngine.Start();
            }
        }


        /// <summary>
        /// Runs when the SMS service reports an incoming message.
        /// </summary>
        void smsService_ShortMessageReceivedEvent(ShortMessage sms)
        {
            // The handler processes the message first; whatever text it leaves in sms.Response is
            // then sent back to the original sender.
            _smsControl.ProcessShortMessageReceivedEvent(sms);
            _smsService.SendSMSInternal(sms.Sender, sms.Response);
        }

        //----------------------------------------------------------------------
        //	processing of external event from drivers
        //----------------------------------------------------------------------

        void driverPropertyChangedAction(DriverPropertyChangedData change)
        {
            // Modules are matched by driver domain and device address. If no module matches, the
            // change is only written to the console and is not stored, logged or given to
            // automation.
            GenericDriver.Module module = Modules.Instance.Find(change.Domain, change.Address);

            if ( module != null ) {
                this.processModuleEvent(this,module, change);
            }
            else
            {
                Console.WriteLine("Error driverPropertyChangedAction module not found");
            }
        }

        // currentItem is not necesarily in Items collection
        public void processModuleEvent(object sender, GenericDriver.Module m, DriverPropertyChangedData change)
        {
            

            // An existing parameter is updated in place; an unknown property name creates a new
            // parameter on the module, so the property list grows with whatever names drivers
            // report.
            ModuleParameter p = m.FindProperty(change.Property);
            if ( p != null ) {
                p.Value = change.Value;
            } else {
                p = new ModuleParameter();
                p.Name = change.Property;
                p.Value = change.Value;
                m.Properties.Add(p);
            }

            
            
            // add to recent event queue
            AddEvent(change.Domain, change.Address, change.Property, change.Value, "");

            // prepare internal internal event
            InternalEvent internalEvent = new InternalEvent() {Sender = sender, Module = m, ChangeData = change, Parameter = p};

            // Values are written only for parameters marked LogToDatabase, and the literal "NaN"
            // is skipped.
            if ( _databaseEngine != null && p.LogToDatabase && internalEvent.ChangeData.Value != "NaN" ) {

                // With a positive AvreageInterval the raw value is only buffered in Measurments
                // and is not written here; with zero or less each value goes to the database
                // immediately.
                if ( p.AvreageInterval > 0 ) {
                    
                    p.Measurments.Add(internalEvent.ChangeData.Value);
                }
                else
                {
                    _databaseEngine.AddValueToDatabase(internalEvent);
                }
            }

            // The thread pool decouples automation from the driver's calling thread, so events may
            // be processed out of order and at the same time as each other.
            if (_automationEngine != null)
            {
                // start work in thread, dont slow down driver thread
                ThreadPool.QueueUserWorkItem(processInternalEvent, internalEvent);
            }
        }

        /// <summary>
        /// The thread-pool callback queued by processModuleEvent; it unpacks the InternalEvent and
        /// passes sender, module and change to the automation engine.
        /// </summary>
        public void processInternalEvent(object eventData)
        {
            // Thread-pool threads are reused, so the culture is set again on each call.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            InternalEvent internalEvent = (InternalEvent)eventData;
            _automationEngine.ProcessEvent(internalEvent.Sender, internalEvent.Module, internalEvent.ChangeData);
        }

        /*
         * Save system data, try to reduce some effort
         */
        public void SaveConfig()
        {

            // Writes the system config (which first syncs driver enable flags), then groups,
            // modules, each driver's own config and automation programs; any one of them can fail
            // without stopping the others from being attempted.
            this.SaveSystemConfig();
            this.SaveGroups();
            // save all modules data
            Modules.Instance.SaveModules();

            foreach (DriverInterface driver in _driverInstanes)
            {
                driver.SaveConfig();
            }

            _automationEngine.Save();
        }

        /// <summary>
        /// Order matters: the flag stops both worker threads, automation is stopped before the
        /// database it uses is closed, and the configuration is saved before the front ends are
        /// stopped.
        /// </summary>
        public void Shutdown()
        {
            // first stop service so no new request are processed
            _isrunning = false;

            // stop automation before closing db (it is using db)
            _automationEngine.Stop();
            _databaseEngine.Close();

            // SaveConfig already saves modules, so the following SaveModules writes them a second
            // time.
            this.SaveConfig();
            Modules.Instance.SaveModules();

            if (_httpService != null)
            {
                _httpService.Stop();
            }
            _httpService = null;

            if (_smsService != null)
            {
                // The handler is detached before Stop so that no message arriving during shutdown
                // reaches this object.
                _smsService.ShortMessageReceivedEvent -= smsService_ShortMessageReceivedEvent;
                _smsService.Stop();
            }
            _smsService = null;
        }


        /*
         * Method loading system data like list of drivers and so on
         */
        private void loadSystemConfig()
        {
            // ------------------------ load system config ----------------------------------

            _sysConfig = new SystemConfig();
            // The outer try covers opening the file: if the file is missing or unreadable,
            // _sysConfig keeps its defaults and none of the steps below run, so the driver entries
            // are not appended and HomePath is not overridden.
            try
            {
                XmlSerializer deserializer = new XmlSerializer(typeof(SystemConfig));
                TextReader textReader = new StreamReader(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config", SYSTEMCONFIG_FILE));

                // A file that opens but fails to parse is also ignored, leaving the defaults, but
                // the rest of the block still runs.
                try
                {
                    _sysConfig = (SystemConfig)deserializer.Deserialize(textReader);
                }
                catch
                {
                    // something wrong with configuration, so default initialization used without any drivers
                }
                textReader.Close();

                // add drivers in case driver plugin was added in between two versions
                if ( _sysConfig.Drivers.Find(d => d.Domain == "MySensors") == null ) {

                    _sysConfig.Drivers.Add(new Driver() { Domain = "MySensors", Enabled = false });
                }
				if (_sysConfig.Drivers.Find(d => d.Domain == "RPiGPIO") == null)
                {

					_sysConfig.Drivers.Add(new Driver() { Domain = "RPiGPIO", Enabled = false });
                }
				if (_sysConfig.Drivers.Find(d => d.Domain == "Esp8266") == null)
				{

					_sysConfig.Drivers.Add(new Driver() { Domain = "Esp8266", Enabled = false });
				}
				if (_sysConfig.Drivers.Find(d => d.Domain == "Virtual") == null)
                {

					_sysConfig.Drivers.Add(new Driver() { Domain = "Virtual", Enabled = false });
                }

                // override base directory that is stored on server
                _sysConfig.WebInterface.HomePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "html");

                // Missing SMS settings are filled in: the character pattern from a fresh
                // SystemConfig, baud 19200, port /dev/ttyUSB0, and "*" as the allowed sender.
                if (_sysConfig.SmsGateway.SMSCharRegex == null)
                {
                    _sysConfig.SmsGateway.SMSCharRegex = new SystemConfig().SmsGateway.SMSCharRegex;
                }
                if (_sysConfig.SmsGateway.BaudRate == 0)
                {
                    _sysConfig.SmsGateway.BaudRate = 19200;
                }
                if (_sysConfig.SmsGateway.PortName == null)
                {
                    _sysConfig.SmsGateway.PortName = "/dev/ttyUSB0";
                }
                if (_sysConfig.SmsGateway.AlowedSender == null)
                {
                    _sysConfig.SmsGateway.AlowedSender = "*";
                }
            }
            catch
            {
                // something wrong with configuration, so default initialization used without any drivers
            }
        }

        /// <summary>
        /// Returns true only if the whole file was written; any exception gives false.
        /// </summary>
        public bool SaveSystemConfig()
        {
            bool ret = false;

            try
            {
                // just in case save enable state
                foreach (Driver drv in _sysConfig.Drivers)
                {
                    // The live instance state wins: GetIsEnabled() == "1" sets Enabled true, and
                    // any other string sets it false. Config entries with no matching instance
                    // keep their stored value.
                    DriverInterface driverInstance = _driverInstanes.Find(d => d.Domain == drv.Domain);

                    if (driverInstance != null)
                    {
                        if (driverInstance.GetIsEnabled() == "1")
                        {
                            drv.Enabled = true;
                        }
                        else
                        {
                            drv.Enabled = false;
                        }
                    }
                }

                // ------------------------ save system config ----------------------------------
                string filename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config", SYSTEMCONFIG_FILE);

                // The old file is deleted before the new one is created, and the new file is
                // written with indented XML.
                if (System.IO.File.Exists(filename))
                {
                    System.IO.File.Delete(filename);
                }

                //Create the XmlSerializer
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;

                XmlSerializer serializer = new XmlSerializer(_sysConfig.GetType());

                XmlWriter xmlWriter = XmlWriter.Create(filename, settings);
                serializer.Serialize(xmlWriter, _sysConfig);
                xmlWriter.Close();
                ret = true;
                // parametar saving avaiable
            }
            catch
            {
                // something wrong with configuration, so default initialization used without any drivers
            }

            return ret;
        }

        /// <summary>
        /// Deserializes the whole group list from groups.xml; on a missing file or a parse error
        /// the current _groups list is left as it was.
        /// </summary>
        private void loadGroups()
        {
            //_groups is cleared before return from here

            // ------------------------ load groups ----------------------------------

            try
            {
                XmlSerializer deserializer = new XmlSerializer(typeof(List<Group>));
                TextReader textReader = new StreamReader(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config", GROUPS_FILE));

                try
                {
                    _groups = (List<Group>) deserializer.Deserialize(textReader);
                }
                catch
                {
                    // something wrong with configuration, so default initialization used without any drivers
                }
                textReader.Close();
               
            }
            catch
            {
                // something wrong with configuration, so default initialization used without any drivers
            }
        }

        /// <summary>
        /// Same pattern as SaveSystemConfig: delete any existing file, write indented XML, and
        /// return false on any exception.
        /// </summary>
        public bool SaveGroups()
        {
            bool ret = false;

            try
            {
                // ------------------------ save groups ----------------------------------
                string filename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config", GROUPS_FILE);

                if (System.IO.File.Exists(filename))
                {
                    System.IO.File.Delete(filename);
                }

                //Create the XmlSerializer
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;

                XmlSerializer serializer = new XmlSerializer(_groups.GetType());

                XmlWriter xmlWriter = XmlWriter.Create(filename, settings);
                serializer.Serialize(xmlWriter, _groups);
                xmlWriter.Close();
                ret = true;
                // parametar saving avaiable
            }
            catch
            {
                // something wrong with configuration, so default initialization used without any drivers
            }

            return ret;
        }
        // ------------------------- command handling -------------------

        public string ProcessDriverCommad(string domain, string address, string command, string value)
        {
            // Returns "" when the domain has no driver instance, when the method is not found, or
            // when the call throws; the last two cases are logged as warnings.
            string ret = "";

            DriverInterface driver = GetDriver(domain);

            if (driver != null)
            {

                try
                {
                    // *Driver.*Driver, *Driver
                    string typeFullName = domain + "Driver." + domain + "," + domain + "Driver";

                    // If the type cannot be resolved, GetType returns null, the next line throws,
                    // and the catch below logs it.
                    Type type = Type.GetType(typeFullName);
                    MethodInfo method = type.GetMethod(command);

                    if (method != null)
                    {
                        // A non-empty value calls the method as (address, value) and an empty one
                        // as (address), so the driver method must take those arguments and return
                        // a string; otherwise Invoke or the cast throws and is logged.
                        if (value != string.Empty)
                        {

                            ret = (string)method.Invoke(driver, new object[] { address, value });

                        }
                        else
                        {
                            ret = (string)method.Invoke(driver, new object[] { address });
                        }
                    }
                    else
                    {
                        Logger.Instance.WriteToLog(new LogEntry() { Domain = domain, Level = Logger.LogLevel.Warning, Address = address, Value = value, Description = "ProcessDriverCommad:"+command });
                    }

                }
                catch (Exception e)
                {

                    Logger.Instance.WriteToLog(new LogEntry() { Domain = domain, Level = Logger.LogLevel.Warning, Address = address, Value = value, Description = "ProcessDriverCommad:" + command + ", details: " + e.Message + " " + e.StackTrace});

                }
            }

            return ret;
        }


        /// <summary>
        /// Returns false for a name that already exists (exact, case-sensitive match); the new
        /// group lives only in memory until SaveGroups runs.
        /// </summary>
        public bool AddGroup(string groupName)
        {
            bool ret = false;
            //check if exietsts
            Group group = _groups.Find(g2 => g2.GroupName == groupName);
            if (group == null)
            {
                _groups.Add(new Group { GroupName = groupName });
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Shortcuts are unique by their Shortcut text; a duplicate is rejected and false is
        /// returned.
        /// </summary>
        public bool AddSMSShotcut(SMSShortcut smsshortcut)
        {
            bool ret = false;
            //check if exietsts
            SMSShortcut shortcut =  _smsService.SMSShortcutCollection.Find(sc1 => sc1.Shortcut == smsshortcut.Shortcut);
            if (shortcut == null)
            {
                _smsService.SMSShortcutCollection.Add(smsshortcut);
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Removes the entry matching the given Shortcut text and then points the configuration at
        /// the service's collection, so the next SaveSystemConfig writes the list as it is after
        /// the removal.
        /// </summary>
        public bool DeleteSMSShotcut(SMSShortcut smsshortcut)
        {
            bool ret = false;
            //check if exietsts
            SMSShortcut shortcut = _smsService.SMSShortcutCollection.Find(sc1 => sc1.Shortcut == smsshortcut.Shortcut);
            if (shortcut != null)
            {
                _smsService.SMSShortcutCollection.Remove(shortcut);
                _sysConfig.SmsGateway.SMSShortcutCollection = _smsService.SMSShortcutCollection;
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Returns true only when one of the three handlers reports the request as handled; other
        /// paths, and any exception (which is printed to the console), return false.
        /// </summary>
        private bool httpService_ServiceRequestProcess(WebServiceGatewayContex webContext)
        {
            bool ret = false;
            try
            {
                if (webContext.getUrlLevel(0) == "Api")
                {
                    // Every Api request is recorded with levels 1 and 2 joined as the address,
                    // levels 3 and 4 as property and value, and the raw URL as description.
                    // AddEvent keeps these out of the recent-event buffer.
                    AddEvent("EasyIoTWebinterface", webContext.getUrlLevel(1) + webContext.getUrlLevel(2), webContext.getUrlLevel(3), webContext.getUrlLevel(4), webContext.Context.Request.RawUrl);

                    if (webContext.getUrlLevel(1) == "EasyIoT")
                    {

                        // The third URL level picks the handler, for example
                        // "Api/EasyIoT/Events/..." goes to _wshEvents.
                        switch (webContext.getUrlLevel(2))
                        {
                            case "Config":
                                ret = _wshConfig.ProcessRequest(webContext);
                                break;
                            case "Events":
                                ret = _wshEvents.ProcessRequest(webContext);
                                break;
                            case "Control":
                                ret = _wshControl.ProcessRequest(webContext);
                                break;
                            default:
                                // nothing to do
                                break;

                        }

                    }
                }

            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message + " " + e.StackTrace);
            }

            return ret;
        }

        /// <summary>
        /// Returns the first driver instance whose Domain equals the argument exactly, or null if
        /// there is none.
        /// </summary>
        public DriverInterface GetDriver(string domain)
        {
            return _driverInstanes.Find(d => d.Domain == domain);
        }

        /// <summary>
        /// Role 1 passes. For any other role it writes a 403 JSON response and returns false, so
        /// callers must stop processing when it returns false.
        /// </summary>
        public bool IsAdmin(WebServiceGatewayContex webContext)
        {
            bool ret = true;

            if (webContext.User.RoleId != 1)
            {
                webContext.Context.Response.StatusCode = 403;
                string response = JsonHelper.GetSimpleResponse("1");
                webContext.Context.Response.ContentType = "application/json";
                webContext.Context.Response.ContentEncoding = Encoding.UTF8;
                WebGateway.WebUtility.WriteStringToContext(webContext.Context, response);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// The path is relative to the application base directory, not the working directory; an
        /// existing folder is left as it is.
        /// </summary>
        private void createSubfolder(string subfolder)
        {
            string filename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, subfolder);

            if (!Directory.Exists(filename))
            {
                Directory.CreateDirectory(filename);
            }
        }

        // must be thread save
        internal void AddEvent(string domain, string address, string property, string value, string description) 
        {
            // Events from the web interface are logged but never queued, so RecentEvents only
            // shows driver and internal events.
            if (!domain.Equals("EasyIoTWebinterface"))
            {
                Event e = new Event() { Domain = domain, Address = address, Property = property, Value = value, Description = description };
                try
                {


                    // Trims the oldest entries so that after the Add the buffer holds at most
                    // EVENT_QUEUE_SIZE. For example, with Count 100 it removes 100 - 100 + 1 = 1
                    // item and the Add brings it back to 100.
                    if (_recentEvents.Count >= EVENT_QUEUE_SIZE)
                    {
                        _recentEvents.RemoveRange(0, _recentEvents.Count - EVENT_QUEUE_SIZE + 1);
                    }

                    _recentEvents.Add(e);
                }
                catch (Exception)
                {

                }
            }

            // Everything is logged except web-interface requests whose property is
            // "RealTime.EventStream".
            if (!domain.Equals("EasyIoTWebinterface") || !property.Equals("RealTime.EventStream"))
            {
                Logger.Instance.WriteToLog(new LogEntry() { Domain = domain, Level = Logger.LogLevel.InternalEvent, Address = address, Property = property, Value = value, Description = description });    
            }
            
        }

        /// <summary>
        /// Exposes the live buffer, not a copy, so readers see entries being added and removed by
        /// AddEvent.
        /// </summary>
        public LockedList<Event> RecentEvents
        {
            get
            {
                return _recentEvents;
            }
        }

    }
}
