/*
 * A background worker started by the constructor polls every 500 ms. While isDiagnosisOn is set,
 * it runs one diagnosis on current_client: it picks a test plan XML from the client's ID, parses
 * the plan's test cases, and loads each case's device limits from constraint_params.xml. Runtime
 * cases send init, repeated query and deinit commands. Each reply is split into tokens, the
 * covered check values are filled and range-checked, and failures are written to the pane and
 * totalled. Clearing isDiagnosisOn stops the run at the next command or delay second, and
 * RaisediagnosisFinished reports the outcome.
 */
using HidSharp;
using System;
using System.Collections.Generic;
using System.Xml;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Threading;
using System.ComponentModel;
using System.Windows.Documents;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;

namespace Controller_Win
{
    /// <summary>
    /// Interaction logic for diagnosis.xaml
    /// </summary>
    public partial class Diagnosis : UserControl
    {
        /// <summary>
        /// Raised once per run with 0 when every test case completed and 1 when an exception, or a
        /// missing device or test plan, ended the run.
        /// </summary>
        public delegate void diagnosisFinished(int status);
        public event diagnosisFinished RaisediagnosisFinished;

        /// <summary>
        /// Holds the out-of-range messages already shown for the current test case. It is reset for
        /// each case and used by verify to print each exact message once.
        /// </summary>
        private string current_diagnosis = "";
       

        /// <summary>
        /// Other code sets this to start a run, and the worker clears it when the run ends.
        /// Clearing it mid-run makes executeCMD and send throw an interruption at their next check.
        /// </summary>
        public bool isDiagnosisOn = false;
        public bool first_start = true;
        public List<ControllerClient> diagnosisList = new List<ControllerClient>();
        /// <summary>
        /// Outcome passed to RaisediagnosisFinished. It is reset to 0 at the start of each run and
        /// set to 1 when the run's catch block is reached.
        /// </summary>
        private int errorCode = 0;
        private string TP_file = "";

        private List<Device> DUT = new List<Device>();
        private Testplan TP = new Testplan();
        public ControllerClient current_client = null;
        /// <summary>
        /// The test case being run, kept outside the loop so the error handler can still send that
        /// case's deinit commands.
        /// </summary>
        private TestCase current_testcase = null;

        private BackgroundWorker diagnosis_bw = new BackgroundWorker();

        /// <summary>
        /// Result codes for a checked value; checkValue.check returns only OK or ERROR.
        /// </summary>
        public enum DiagnosisStatusType
        {
            UNKNOWN = 0x00,
            ERROR = 0x01,
            OK = 0x02,
            BOARDSIGNALERROR = 0x03,
            SENSORSIGNALERROR = 0x04,
            VALUEERROR = 0x05,
            ZEROERROR = 0x06,
            SPANERROR = 0x07
        }
        /// <summary>
        /// The worker starts here and its loop never returns, so polling begins as soon as the
        /// control is built and does not stop on its own.
        /// </summary>
        public Diagnosis()
        {
            InitializeComponent();

            diagnosis_bw.DoWork += new DoWorkEventHandler(runDiagnosis);
            diagnosis_bw.RunWorkerAsync();
        }
        /// <summary>
        /// One named measurement with its allowed range, the token position it is read from, and a
        /// running count of out-of-range checks.
        /// </summary>
        public class checkValue
        {
            public float value;
            public float min;
            public float max;
            public int index;
            public string name = "";
            public string Recommendation = "";
            public string Diagnosis = "";
            public int failCounter = 0;

            public checkValue() { }
            /// <summary>
            /// Reads the name attribute and the min, max, parsingIndex and recommendation child
            /// elements, and throws if any of them is missing. value starts at min, so a value that
            /// was never read passes the range check.
            /// </summary>
            public void init(XmlNode node)
            {
                this.name = node.Attributes["name"].InnerText;
                this.min = float.Parse(node.SelectSingleNode("min").InnerText);
                this.max = float.Parse(node.SelectSingleNode("max").InnerText);
                this.index = int.Parse(node.SelectSingleNode("parsingIndex").InnerText);
                this.value = min;
                this.Recommendation = node.SelectSingleNode("recommendation").InnerText;
                this.failCounter = 0;
            }
            /// <summary>
            /// Both bounds are inclusive. Every out-of-range call also increments failCounter,
            /// which summaryDiagnosis later reports.
            /// </summary>
            public bool isOutOfRange()
            {
                if (this.value < this.min || this.value > this.max)
                {
                    this.failCounter++;
                    return true;
                }
                else
                    return false;
            }
            /// <summary>
            /// Rebuilds Diagnosis on every call. For example, name "Temp" with value 5.5 and range
            /// [0,5] gives "Temp out of range: 5.5  [0,5]" plus a newline and returns ERROR, while
            /// value 5 gives "Temp OK".
            /// </summary>
            public DiagnosisStatusType check()
            {
                this.Diagnosis = this.name + " ";
                if (isOutOfRange())
                {
                    this.Diagnosis += "out of range: " + this.value + "  [" + this.min + "," + this.max + "]\n";
                    return DiagnosisStatusType.ERROR;
                }
                else
                {
                    this.Diagnosis += "OK\n";
                    return DiagnosisStatusType.OK;
                }
            }
        }

        /// <summary>
        /// A named group of check values that belongs to a device.
        /// </summary>
        public class Component
        {
            public string name = "";
            public List<checkValue> checkValues = null;

            public Component() { }
            /// <summary>
            /// Replaces any previous list with one checkValue per node in checkValueList, in
            /// document order.
            /// </summary>
            public void init(string component_name, XmlNodeList checkValueList)
            {
                name = component_name;
                checkValues = new List<checkValue>();
                for (int i = 0; i < checkValueList.Count; i++)
                {
                    checkValue t = new checkValue();
                    t.init(checkValueList.Item(i));
                    checkValues.Add(t);
                }
            }
        }

        /// <summary>
        /// A device's components and their limits as read from the constraint file. name stays
        /// empty until init finds a matching device.
        /// </summary>
        public class Device
        {
            public string name = "";

            public List<Component> Components = null;
            public Device()
            {
                Components = new List<Component>();
                this.name = "";
            }

            /// <summary>
            /// Expects a Constraint root whose Device children carry a name attribute. Each child
            /// of the matching Device becomes a Component, built from that child's own name
            /// attribute and children.
            /// </summary>
            public void init(String xmlConstraintFilename, string device_name)
            {

                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(xmlConstraintFilename);

                    XmlNode constraint_list = doc.SelectSingleNode("Constraint");

                    XmlNodeList devList = constraint_list.SelectNodes("Device");

                    for (int i = 0; i < devList.Count; i++)
                    {
                        XmlNode dev = devList.Item(i);
                        // Only the first Device whose name equals device_name exactly, case
                        // included, is used; the break skips any later duplicates.
                        if (dev.Attributes["name"].InnerText.Equals(device_name))
                        {
                            this.name = device_name;
                            XmlNodeList nl = dev.ChildNodes;

                            for (int j = 0; j < nl.Count; j++)
                            {
                                Component dt = new Component();
                                XmlNode node = nl.Item(j);

                                dt.init(node.Attributes["name"].InnerText, node.ChildNodes);
                                Components.Add(dt);
                            }
                            break;
                        }
                    }
                    // name is set only when a device matches, so an empty name here means no
                    // Device element matched, and the run's error handler shows this message.
                    if (this.name == "")
                        throw new Exception("No device found for: " + device_name);
                }
                catch(Exception e)
                {
                    throw e;
                }
            }
        }

        public enum CommandType
        {
            UNKNOWN = 0x00,
            SEND = 0x01,
            DELAY = 0x02,
            PRINT=0x03,

        }
        /// <summary>
        /// One test-plan step: SEND goes to current_client, DELAY sleeps, PRINT writes to the pane,
        /// and UNKNOWN is skipped. Response holds the last reply captured for a SEND.
        /// </summary>
        public class Command
        {
            public CommandType Type = CommandType.UNKNOWN;
            public string Text = "";
            public string Response = "";
            public string clientID = "";

            public int waitTime = 0; //ms
            public string expectedResponse = "";


            public Command() { }
            /// <summary>
            /// The type, EOL, waitTime, expectedResponse and clientID attributes are all read, so a
            /// missing one makes init throw. A type other than send, delay or print leaves Type as
            /// UNKNOWN.
            /// </summary>
            public void init(XmlNode elm)
            {
                string type = elm.Attributes["type"].InnerText;
                if (type.Equals("send")) this.Type = CommandType.SEND;
                else if (type.Equals("delay")) this.Type = CommandType.DELAY;
                else if (type.Equals("print")) this.Type = CommandType.PRINT;

                // The EOL attribute is appended to the element text, so a SEND carries its line
                // terminator. For DELAY, the combined text must still parse as an integer number
                // of milliseconds.
                this.Text = elm.InnerText + elm.Attributes["EOL"].InnerText;
                this.waitTime = int.Parse(elm.Attributes["waitTime"].InnerText);

                this.expectedResponse = elm.Attributes["expectedResponse"].InnerText;
                this.clientID = elm.Attributes["clientID"].InnerText;
            }
        }

        /// <summary>
        /// Names one component and one check value that a test case covers. Both names must match
        /// the constraint file exactly for the value to be read and checked.
        /// </summary>
        public class item
        {
            public string Component = "";
            public string checkValue = "";

            public item() { }
            public item(string component, string checkvalue)
            {
                this.Component = component;
                this.checkValue = checkvalue;
            }
        }
        /// <summary>
        /// One test case parsed from the plan. Diagnosis and TotalError are filled by
        /// summaryDiagnosis after the query rounds.
        /// </summary>
        public class TestCase
        {
            public string DiagnosisMode = "";
            public string DeviceName = "";
            public string Description = "";
            public List<Command> initCommands = null;
            public List<Command> queryCommands = null;
            public List<Command> deinitCommands = null;
            public int queryTime = 0;
            public List<item> coverage = null;

            public string Diagnosis = "";

            public int TotalError = 0;
        }

        /// <summary>
        /// Holds the test cases of one plan file; TestCases stays null until init succeeds.
        /// </summary>
        public class Testplan
        {
            public List<TestCase> TestCases = null;

            public Testplan() { }
            /// <summary>
            /// Expects a TestPlan root with TestCase children. Each TestCase holds DiagnosisMode,
            /// DevName, Description, init, query (with a time attribute), deinit and coverage
            /// elements. A missing element makes this throw, and no partial list is returned.
            /// </summary>
            List<TestCase> parseTestCases(string filename)
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(filename);

                    XmlNode testplan = doc.SelectSingleNode("TestPlan");

                    XmlNodeList TCS = testplan.SelectNodes("TestCase");

                    List<TestCase> TCList = new List<TestCase>();

                    for (int i = 0; i < TCS.Count; i++)
                    {
                        TestCase new_tc = new TestCase();
                        XmlNode tc = TCS.Item(i);

                        new_tc.DiagnosisMode = tc.SelectSingleNode("DiagnosisMode").InnerText;
                        new_tc.DeviceName = tc.SelectSingleNode("DevName").InnerText;
                        new_tc.Description = tc.SelectSingleNode("Description").InnerText;

                        //parse init
                        new_tc.initCommands = new List<Command>();
                        // Every child node of init, query and deinit is parsed as a Command in
                        // document order, which is also the order of execution.
                        XmlNodeList initNodes = tc.SelectSingleNode("init").ChildNodes;
                        for (int j = 0; j < initNodes.Count; j++)
                        {
                            XmlNode node = initNodes.Item(j);
                            Command t = new Command();
                            t.init(node);
                            new_tc.initCommands.Add(t);
                        }

                        //parse query
                        new_tc.queryCommands = new List<Command>();
                        XmlNodeList queryNodes = tc.SelectSingleNode("query").ChildNodes;
                        for (int j = 0; j < queryNodes.Count; j++)
                        {
                            XmlNode node = queryNodes.Item(j);
                            Command t = new Command();
                            t.init(node);
                            new_tc.queryCommands.Add(t);
                        }

                        //parse deinit
                        new_tc.deinitCommands = new List<Command>();
                        XmlNodeList deinitNodes = tc.SelectSingleNode("deinit").ChildNodes;
                        for (int j = 0; j < deinitNodes.Count; j++)
                        {
                            XmlNode node = deinitNodes.Item(j);
                            Command t = new Command();
                            t.init(node);
                            new_tc.deinitCommands.Add(t);
                        }

                        //parse query
                        new_tc.queryTime = int.Parse(tc.SelectSingleNode("query").Attributes["time"].InnerText);

                        //parse coverage
                        new_tc.coverage = new List<item>();
                        // Each coverage child must have Component and checkValue elements naming
                        // what this case checks.
                        XmlNodeList coverageNodes = tc.SelectSingleNode("coverage").ChildNodes;
                        for (int j = 0; j < coverageNodes.Count; j++)
                        {
                            XmlNode node = coverageNodes.Item(j);
                            item t = new item(node.SelectSingleNode("Component").InnerText, node.SelectSingleNode("checkValue").InnerText);
                            new_tc.coverage.Add(t);

                        }

                        TCList.Add(new_tc);
                    }
                    return TCList;
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
            /// <summary>
            /// TestCases is replaced only when parsing succeeds. On failure the previous list is
            /// kept and the exception passes to the caller.
            /// </summary>
            public void init(string TestPlanFilename)
            {
                try
                {
                    this.TestCases = parseTestCases(TestPlanFilename);
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
        }
        /// <summary>
        /// Body of the worker loop. Everything here runs off the UI thread, which is why pane
        /// output goes through appendToPane and clearPane.
        /// </summary>
        public void runDiagnosis(object sender, DoWorkEventArgs e)
        {
            while (true)
            {
                if (isDiagnosisOn)
                {
                    clearPane();
                    errorCode = 0;
                    if (current_client == null)
                    {
                        isDiagnosisOn = false;
                        appendToPane("No device selected!", Brushes.Red, 12, FontWeights.Normal);
                        // The worker keeps polling, so a later diagnosis can still run.
                        RaisediagnosisFinished(1);
                        // continue skips the 500 ms delay, but isDiagnosisOn is now false, so the
                        // next pass only sleeps.
                        continue;
                    }

                    //check calibration file
                    if (current_client.ClientID.Contains("CI900")) TP_file = "TP_900_calibrated.xml";
                    else if (current_client.ClientID.Contains("F920")) TP_file = "TP_920_calibrated.xml";
                    else if (current_client.ClientID.Contains("F940")) TP_file = "TP_940_calibrated.xml";
                    else if (current_client.ClientID.Contains("F950")) TP_file = "TP_950_calibrated.xml";
                    else if (current_client.ClientID.Contains("F960")) TP_file = "TP_960_calibrated.xml";
                    else
                    {
                        // The first ID substring that matches, in the order above, picks the plan.
                        // An ID that matches none ends the run with status 1 and no pane message.
                        isDiagnosisOn = false;
                        RaisediagnosisFinished(1);
                        continue;
                    }

                    // This is a relative path, resolved against the process's current directory.
                    TP_file = @"Resources\" + TP_file;

                    // Counts unparseable replies over the whole run, not per test case.
                    int failCnt = 0;
                    try
                    {
                        //parsing the test plan and construct test models
                        this.TP.init(TP_file);

                        // The plan was reloaded from disk just above, so edits to the plan take
                        // effect on the next diagnosis.
                        foreach (TestCase tc in this.TP.TestCases)
                        {
                            // A fresh Device for each test case gives every check value a zero
                            // failCounter and a value at min, so each summary covers only its own
                            // case.
                            Device dev = new Device();
                            current_testcase = tc;
                            dev.init(@"Resources\constraint_params.xml", tc.DeviceName);
                            DUT.Add(dev);
                            // Reset so that messages shown in an earlier case are printed again in
                            // this one.
                            this.current_diagnosis = "";

                            appendToPane("* Beginning test case: " + tc.Description + ", device: " + tc.DeviceName + "\n", Brushes.Black, 12, FontWeights.Bold);
                            // Only cases whose mode is exactly "runtime" send commands; other
                            // cases print only the heading line above.
                            if (tc.DiagnosisMode.Equals("runtime"))
                            {
                                //pass in initCommands 
                                foreach (Command cmd in tc.initCommands)
                                    executeCMD(cmd);

                                //pass in queryCommands using the queryTime 
                                for (int j = 0; j < tc.queryTime; j++)
                                {
                                    // Each of the queryTime rounds sends the whole query list in
                                    // order. With queryTime 10 and two query commands, 20 commands
                                    // go out.
                                    foreach (Command cmd in tc.queryCommands)
                                    {
                                        executeCMD(cmd);

                                        //parse and verify with constraint
                                        if ((cmd.Type == CommandType.SEND) && cmd.Response.Length > 0)
                                        {

                                            // Only SEND commands with a non-empty reply reach this
                                            // point. The raw reply is echoed in small gray text
                                            // before parsing.
                                            appendToPane(cmd.Response, Brushes.Gray, 10, FontWeights.Thin);
                                            // parseData returns 0 when every covered value parsed
                                            // and 1 otherwise. Values parsed before a failure keep
                                            // their new readings.
                                            int resultFlag = parseData(cmd.Response, dev, tc);

                                            //stop testing of the same component if it is already err
                                            if (resultFlag == 0)
                                                verify(dev, tc);
                                            failCnt += resultFlag;
                                            // For example, six failed parses anywhere in the run
                                            // make failCnt 6, which ends the run through the catch
                                            // below with this hint as the message.
                                            if (failCnt > 5)
                                                throw new Exception("Put device at idle (main menu) and make sure DEBUG MODE is ON (for F-900 devices)");
                                        }
                                    }
                                }

                                //pass in deinitCommands
                                foreach (Command cmd in tc.deinitCommands)
                                    executeCMD(cmd);

                                //Summarize parametric failures testcase
                                summaryDiagnosis(dev, tc);
                                appendToPane("Completed test case: " + tc.Description + " \n-------------------------------------------------------\n\n", Brushes.Black, 12, FontWeights.Normal);
                            }
                        }
                    }
                    catch (Exception err)
                    {
                        // Any failure while loading the plan or a device, running a command, or
                        // reaching the failure limit lands here. The message is reported and the
                        // run status is set to 1.
                        appendToPane("\nError while executing test plan: \n" + err.Message+"\n", Brushes.Red, 12, FontWeights.Normal);
                        errorCode = 1;

                        //pass in deinitCommands
                        try
                        {
                            // Sends the deinit commands of the case that was running, so its
                            // cleanup steps still run. Errors here are reported but do not change
                            // the status.
                            foreach (Command cmd in this.current_testcase.deinitCommands)
                                executeCMD(cmd);
                        }
                        catch (Exception err2)
                        {
                            appendToPane("\nError while executing de-init test plan: \n" + err2.Message+"\n", Brushes.Red, 12, FontWeights.Normal);
                        }
                    }
                    // Cleared before the event is raised, so a handler can start a new run by
                    // setting it again.
                    isDiagnosisOn = false;
                    RaisediagnosisFinished(errorCode);
                }
                // The polling interval while idle, and also the pause before the next run begins.
                delay_ms(500);
            }
        }

        /* App Methods: execute commands<Type>: send, delay, print*/
        private void executeCMD(Command c)
        {
            try
            {
                // Checked before every command, so a user stop ends the run at the next step.
                if (!isDiagnosisOn) throw new Exception("Test interruped by user");
                switch (c.Type)
                {
                    case CommandType.UNKNOWN:
                        break;
                    case CommandType.DELAY:
                        // Text is milliseconds, split into whole seconds and a remainder. For
                        // example, "2500" gives two 1-second sleeps, each preceded by a stop
                        // check, then a 500 ms sleep that is not interruptible.
                        int it = int.Parse(c.Text) / 1000;
                        int ms = int.Parse(c.Text) % 1000;
                        for (; it > 0; it--)
                        {
                            if (!isDiagnosisOn) throw new Exception("Test interruped by user");
                            delay_ms(1000);
                        }
                        delay_ms(ms);
                        break;
                    case CommandType.SEND:
                        send(c);
                        break;
                    case CommandType.PRINT:
                        // Text includes the EOL attribute, so that attribute controls line breaks
                        // in the pane.
                        appendToPane(c.Text, Brushes.Black, 12, FontWeights.Normal);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// Resends until the client's current message contains expectedResponse or the run is
        /// stopped. An empty expectedResponse matches at once, and a negative waitTime sends only
        /// once with no wait.
        /// </summary>
        private void send(Command cmd)
        {
            try
            {
                if (current_client != null)
                {
                    // With waitTime 0, the command is resent with only a zero-length sleep between
                    // sends until the reply matches.
                    do
                    {
                        if (!isDiagnosisOn) throw new Exception("Test interruped by user");
                        // Data scanning is disabled while a command is in flight so that
                        // current_message holds the reply to this command. It is re-enabled once
                        // a reply is captured or the send fails.
                        current_client.data_scan_enable = false;
                        current_client.submitPacket(cmd.Text);
                        if (cmd.waitTime >= 0) delay_ms(cmd.waitTime);
                        else break;
                    } while (!current_client.current_message.Contains(cmd.expectedResponse));
                    // Whatever message the client holds at this point is taken as the reply,
                    // including after a single send with a negative waitTime.
                    cmd.Response = current_client.current_message;
                    current_client.data_scan_enable = true;
                }
                else
                    appendToPane("Warning: No device found: " + cmd.clientID + "\n", Brushes.Black, 12, FontWeights.Normal);
            }
            catch (Exception e)
            {
                // Scanning is turned back on before rethrowing, so a stopped or failed send does
                // not leave it off.
                current_client.data_scan_enable = true;
                throw e;
            }
        }
        /* App Methods: identify input data item*/
        private int parseData(string dataStr, Device dev, TestCase tc)
        {
            try
            {
                // Commas and spaces both split, and adjacent separators leave empty tokens that
                // still take an index. For example, "12, 3.5" gives ["12", "", "3.5"], so index 2
                // reads 3.5 and index 1 fails to parse.
                string[] stringtokens = dataStr.Split(new char[] { ',', ' ' });
                // For each coverage item, finds the first component with that name and the check
                // value with that name, then stores the token at the value's index.
                foreach (item coverageItem in tc.coverage)
                {
                    foreach (Component componentItem in dev.Components)
                    {
                        if (componentItem.name.Equals(coverageItem.Component))
                        {
                            foreach (checkValue valueItem in componentItem.checkValues)
                            {
                                if (valueItem.name.Equals(coverageItem.checkValue))
                                {
                                    // An index of -1 marks a value that is never read from
                                    // replies. It keeps its earlier value and is still
                                    // range-checked.
                                    if (valueItem.index != -1)
                                    {
                                        valueItem.value = float.Parse(stringtokens[valueItem.index]);
                                        break;
                                    }
                                }
                            }
                            break;
                        }
                    }
                }
                return 0;
            }
            catch (Exception)
            {
                // A bad number or an index past the last token returns 1 for the whole reply, and
                // later coverage items are not read.
                return 1;
            }

        }
        /// <summary>
        /// Range-checks each covered value once per call. An out-of-range value adds to its
        /// failCounter even when its message is not printed again.
        /// </summary>
        private void verify(Device dev, TestCase tc)
        {
            foreach (item coverageItem in tc.coverage)
            {
                foreach (Component componentItem in dev.Components)
                {
                    if (coverageItem.Component.Equals(componentItem.name))
                    {
                        foreach (checkValue valueItem in componentItem.checkValues)
                        {
                            if (coverageItem.checkValue.Equals(valueItem.name))
                            {
                                if (valueItem.check() != DiagnosisStatusType.OK)
                                {
                                    // Messages include the value, so a repeat of the same reading
                                    // is shown once per test case, while a different out-of-range
                                    // reading is shown again.
                                    if (!this.current_diagnosis.Contains(valueItem.Diagnosis))
                                    {
                                        this.appendToPane(componentItem.name + "'s " + valueItem.Diagnosis, Brushes.Red, 12, FontWeights.Normal);
                                        current_diagnosis += valueItem.Diagnosis;
                                    }
                                }
                                // Stops at the first matching value and component, so duplicates
                                // in the constraint file are never checked.
                                break;
                            }
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Runs once per runtime test case, after its deinit commands. Each value that failed at
        /// least once adds one to TotalError and writes a line with its recommendation.
        /// </summary>
        private void summaryDiagnosis(Device dev, TestCase tc)
        {
            foreach (Component componentItem in dev.Components)
            {
                foreach (checkValue valueItem in componentItem.checkValues)
                {
                    if (valueItem.failCounter > 0)
                    {
                        // For example, failCounter 3 with queryTime 10 prints "failed: 3/10
                        // time(s)". The first number counts failed checks and the second counts
                        // query rounds.
                        tc.Diagnosis += "> " + componentItem.name + "'s " + valueItem.name + " failed: " + valueItem.failCounter + "/" + tc.queryTime + " time(s)\n";
                        tc.Diagnosis += "Suggestions: " + valueItem.Recommendation + "\n\n";
                        tc.TotalError++;
                    }
                }
            }
            appendToPane("\nTotal error found: " + tc.TotalError + "\n", Brushes.MidnightBlue, 12, FontWeights.Bold);
            appendToPane(tc.Diagnosis, Brushes.MidnightBlue, 12, FontWeights.Bold);

        }

        /* App Methods */
        private void appendToPane(string msg, Brush brush, int fontsize, FontWeight weight)
        {
            // The worker thread cannot touch diagnosis_tb, so the update is queued to the UI
            // thread. Queued updates run in the order they were posted.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                Run singlerun = new Run { Text = msg, Foreground = brush, FontSize = fontsize, FontWeight = weight };
                diagnosis_tb.Inlines.Add(singlerun);
                diagnosis_tb.InvalidateVisual();
            }));
        }
        private void clearPane()
        {
            // Queued in the same way as appends, so it takes effect before any text the run posts
            // afterwards.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                diagnosis_tb.Text = "";
            }));
        }
        /// <summary>
        /// Blocks the calling thread; every call in this class comes from the worker thread.
        /// </summary>
        public void delay_ms(int ms)
        {
            System.Threading.Thread.Sleep(ms);
        }

        /// <summary>
        /// Runs on the UI thread as an event handler, so it reads diagnosis_tb directly instead of
        /// going through the dispatcher.
        /// </summary>
        private void copy_to_clipboard_CM_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(diagnosis_tb.Text);
        }
    }
}
