/*
 * Writes indented, timestamped trace lines to a file, and builds WCF bindings from configuration
 * files or from an address prefix. CTTraceFile owns the writer, the line layout and a mutex that
 * serializes writes. CTTrace wraps one shared CTTraceFile so any code can trace through static
 * calls. CTWCFConfig reports its own steps through CTTrace, so a trace opened with CTTrace.Open
 * before the WCF helpers run records how each binding was found or why it was not. Failures in
 * both parts are mostly caught and turned into a false or null result plus a stored or traced
 * error text.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Text;
using System.IO;
using System.Management;
using System.Globalization;
using System.Reflection;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Configuration;
using System.ServiceModel.Configuration;

namespace CommonTools40
{
    //-----------------------------------------------------------------------
    ///	<summary>
    ///	    <para>Fast trace file</para>
    ///	    <para>Usage:</para>
    ///	    <para>  - Define a trace file --> m_TraceFile</para>
    ///	    <para>  - Write lines --> m_TraceFile.Write(...)</para>
    /// </summary>
    //-----------------------------------------------------------------------
    public class CTTraceFile : IDisposable
    {
        ///	<summary>
        ///	Trace file name
        ///	</summary>		
        private string m_TraceFileName = String.Empty;
        private TextWriter m_TextWriter;
        /// <summary>
        /// Only ever tested against zero here: a value above zero turns tracing on in Open, Close,
        /// Write and WriteDataLine, and any other value turns all of them into no-ops.
        /// </summary>
        private int m_TraceLevel;
        private bool m_IsTraceFileOpen;
        private bool m_AppendText;
        private int m_LastErrorCode;
        private string m_LastErrorText = String.Empty;
        /// <summary>
        /// Static, so every CTTraceFile instance shares the one mutex that the latest successful
        /// Open created; each Open with a positive level replaces it.
        /// </summary>
        private static Mutex m_SyncTraceFile;

        /// <summary>
        /// Indent strings indexed by depth: entry d holds 2*d spaces, so depth 3 gives six leading
        /// spaces; writers clamp depth to 9 before indexing.
        /// </summary>
        private string[] m_Depth;
        /// <summary>
        /// Guards Dispose so the writer is disposed at most once, even if Dispose and the finalizer
        /// both run.
        /// </summary>
        bool m_IsDisposed;

        public CTTraceFile()
        {
            try
            {
                // Ten entries cover depths 0 to 9, the range the write methods clamp to.
                m_Depth = new string[10];
                m_Depth[0] = "";
                m_Depth[1] = "  ";
                // Each entry is the previous one plus two spaces, so m_Depth[9] holds 18 spaces.
                for (int d = 2; d < 10; d++)
                    m_Depth[d] = m_Depth[d - 1] + "  ";
            }
            catch (Exception e)
            {
                m_LastErrorText = e.ToString();
            }
        }
        /// <summary>
        /// Runs only if Dispose was never called, and passes false so the writer, itself a managed
        /// object that may already be finalized, is not touched.
        /// </summary>
        ~CTTraceFile()
        {
            Dispose(false);
        }
        public bool IsOpen
        {
            get { return m_IsTraceFileOpen; }
        }
        public bool AppendText
        {
            get { return m_AppendText; }
            set { m_AppendText = value; }
        }

        public void Dispose()
        {
            this.Dispose(true);
            // Note disposing has been done.
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Standard dispose pattern: the writer is disposed only on an explicit Dispose call, and
        /// its field is cleared in either case.
        /// </summary>
        protected virtual void Dispose(bool bDisposing)
        {
            if (!m_IsDisposed)
            {
                if (bDisposing)
                {
                    if (m_TextWriter != null)
                        m_TextWriter.Dispose();
                }
                // Set large fields to null.     
                m_TextWriter = null;

            }
            m_IsDisposed = true;
        }
        //------------------------------------------------------------------------------
        /// <remarks>
        ///	<para>----------------------------------------------------------------------------</para>
        ///	<para> CD::       25.11.2010</para>
        ///	<para> LM::       02.07.2013</para>
        ///	<para> VersionId: 1.0.1.00</para>
        ///	<para>           Added environment source in file name</para>
        ///	<para> Precond::  -</para>
        ///	<para> Postcond:: -</para>
        ///	<para>----------------------------------------------------------------------------</para>
        /// </remarks>
        public bool Open(CTTraceData traceData)
        {
            bool bRet = false;

            try
            {
                string sFileName = string.Empty;

                m_LastErrorCode = 0; m_LastErrorText = String.Empty;
                // A second Open closes the current writer and the mutex before building new ones;
                // Close runs first so the old file is flushed and released while its mutex still
                // exists.
                if (m_IsTraceFileOpen) // opened again: the previous file and mutex are released first
                {
                    Close();
                    m_SyncTraceFile.Close();
                }
                // 25.11.09, ok
                sFileName = traceData.TraceFileName;
                // 02.07.2013, ok
                sFileName = sFileName.Replace("%JJJJMMTT%", DateTime.Now.ToString("yyyyMMdd"));
                // 11.02.2016, ok
                sFileName = sFileName.Replace("%YYYYMMDD%", DateTime.Now.ToString("yyyyMMdd"));
                // 11.02.2016, ok
                sFileName = sFileName.Replace("%COMPUTERNAME%", Environment.MachineName.ToString());
                // 11.02.2016, ok
                sFileName = sFileName.Replace("%PID%", Process.GetCurrentProcess().Id.ToString());

                // The resolved name is written back into traceData, so the caller can read the
                // real path afterwards. Both %JJJJMMTT% and %YYYYMMDD% became today's local date
                // as yyyyMMdd, %COMPUTERNAME% the machine name and %PID% the process id; for
                // example "trace_%PID%.log" in process 4711 becomes "trace_4711.log".
                traceData.TraceFileName = sFileName;
                m_TraceFileName = traceData.TraceFileName;
                m_TraceLevel = traceData.TraceLevel;

                // With a level of zero or less nothing is opened, Open returns false and IsOpen
                // keeps its previous value.
                if (m_TraceLevel > 0)
                {
                    // An unnamed mutex only orders threads using this object; a named one is an
                    // operating system mutex that other processes opening the same name also wait
                    // on. Neither is owned on creation.
                    if (String.IsNullOrEmpty(traceData.MutexName))
                        m_SyncTraceFile = new Mutex();
                    else
                        m_SyncTraceFile = new Mutex(false, traceData.MutexName);

                    // A new file is created, or an existing one truncated, unless the file already
                    // exists and traceData.AppendText is true, in which case lines are appended.
                    // The choice comes from traceData, not from this object's AppendText property.
                    if (!File.Exists(traceData.TraceFileName) || !traceData.AppendText)
                        m_TextWriter = new StreamWriter(traceData.TraceFileName);
                    else
                        m_TextWriter = File.AppendText(traceData.TraceFileName);

                    // Set only after the writer exists, so IsOpen is true only when a file could
                    // be opened; any exception above leaves it untouched and returns false.
                    m_IsTraceFileOpen = true;
                    bRet = true;
                }
            }
            catch (Exception e)
            {
                // The full exception text, stack included, is kept for GetLastErrorText instead of
                // being thrown to the caller.
                m_LastErrorText = e.ToString();
                bRet = false;
            }
            return bRet;
        }
        public bool Close()
        {
            bool bRet = false;
            try
            {
                m_LastErrorCode = 0; m_LastErrorText = String.Empty;
                // The writer is closed only when tracing was enabled, matching Open, which creates
                // it only in that case; the mutex stays in place until the next Open replaces it.
                if (m_TraceLevel > 0)
                    m_TextWriter.Close();
                m_TraceFileName = "";
                m_IsTraceFileOpen = false;

                bRet = true;
            }
            catch (Exception e)
            {
                m_LastErrorText = e.ToString();
                bRet = false;
            }
            return bRet;
        }
        /// <summary>
        /// Builds one trace record and writes it under the mutex. Returns false when tracing is off
        /// or when formatting or writing throws, and true after a successful flush.
        /// </summary>
        public bool Write(CTTraceLevel Level, int Depth, string sMsg, bool bWithCRLF)
        {
            bool bRet = false;
            if (m_TraceLevel > 0)
            {
                try
                {
                    m_SyncTraceFile.WaitOne(); // Sync with other threads from this process
                    m_LastErrorCode = 0; m_LastErrorText = String.Empty;

                    // One timestamp per record, taken after the mutex is held, so timestamps in
                    // the file appear in write order.
                    DateTime dt = DateTime.Now;
                    // Depths above 9 are clamped to the last indent entry; a negative depth makes
                    // the indexing throw, which is caught, stored and reported as false.
                    if (Depth > 9) Depth = 9;
                    // 09.08.2011/LM
                    string sTrace = string.Format("{0} {1} {2} {3}{4}",
                                                           dt.ToString("dd.MM HH:mm:ss.ffff", DateTimeFormatInfo.InvariantInfo),
                                                           Thread.CurrentThread.ManagedThreadId.ToString("00000"),
                                                           Level.ToString(),
                                                           m_Depth[Depth], sMsg);
                    // Without the newline the next record continues on the same line, which
                    // CTTrace.Write relies on to build a line from several calls.
                    if (bWithCRLF)
                        sTrace += Environment.NewLine;

                    m_TextWriter.Write(sTrace);
                    // Flushed after every record so the file stays complete up to the last call
                    // even if the process ends without Close.
                    m_TextWriter.Flush();
                    bRet = true;
                    return bRet;
                }
                catch (Exception e)
                {
                    m_LastErrorText = e.ToString();
                    return false;
                }
                finally
                {
                    // Runs on both the return and the exception path, so the mutex is released
                    // once for each WaitOne.
                    m_SyncTraceFile.ReleaseMutex();
                }
            }
            return bRet;
        }

        /// <summary>
        /// Writes a block of text with no timestamp, thread or level prefix, indenting every line
        /// of it by the depth and ending it with a newline; it shares Write's mutex, clamping and
        /// error handling.
        /// </summary>
        public bool WriteDataLine(CTTraceLevel Level, int Depth, string sMsg)
        {
            bool bRet = false;
            if (m_TraceLevel > 0)
            {
                try
                {
                    m_SyncTraceFile.WaitOne(); // Sync with other threads from this process
                    m_LastErrorCode = 0; m_LastErrorText = String.Empty;

                    if (Depth > 9) Depth = 9;
                    // Each embedded newline is followed by the indent, so all lines line up; for
                    // example depth 1 and "a" + NewLine + "b" give "  a", NewLine, "  b", NewLine.
                    string sTrace = m_Depth[Depth] + sMsg.Replace(Environment.NewLine, Environment.NewLine + m_Depth[Depth]);
                    sTrace += Environment.NewLine;

                    m_TextWriter.Write(sTrace);
                    m_TextWriter.Flush();
                    bRet = true;
                    return bRet;
                }
                catch (Exception e)
                {
                    m_LastErrorText = e.ToString();
                    return false;
                }
                finally
                {
                    m_SyncTraceFile.ReleaseMutex();
                }
            }
            return bRet;
        }

        //---------------------------------------------------------
        ///	<summary>Return hex data in canonic fomat for binary
        ///	    source, with printable characters shown beside it</summary>
        ///	<param name="data">Input byte array</param>
        ///	<param name="len">Max. number of bytes to view, -1 for all</param>
        /// <example>
        ///   Console.WriteLine(HexView(data, -1));
        /// </example>
        /// <remarks>
        /// <para>CD:25.07.07</para>
        ///	<para>LM:20.12.07</para>
        /// </remarks>
        //---------------------------------------------------------
        public string HexView(byte[] data, int len)
        {
            // Reads no instance state, so it works whether or not a trace file is open.
            int i, j, ii;
            string tmpstr = null;
            string retval = string.Empty;
            // -1 means the whole array, any other value is capped at the array length; a negative
            // value other than -1 leaves ii below zero, so the loop never runs and the result is
            // empty.
            if (len == -1)
                ii = data.Length;
            else
                ii = Math.Min(len, data.Length);

            // One output row per 16 bytes; for 20 bytes the rows start at offsets 0 and 16, and
            // the second row has 4 hex pairs followed by 12 blank slots of three spaces each.
            for (i = 0; i < ii; i += 16)
            {
                tmpstr = string.Empty;
                // Every row gets exactly 16 slots of three characters, so the tab and the
                // character column start at the same place on every row, including a short last
                // row.
                for (j = 0; j < 16; j++)
                    if (i + j < ii)
                        tmpstr = tmpstr + data[i + j].ToString("X2") + " ";
                    else tmpstr += "   ";
                tmpstr += "\t";
                for (j = 0; j < 16; j++)
                    if (i + j < ii)
                    {
                        // Bytes below 32, 127 and 128 to 159 become dots; all other bytes,
                        // including 160 to 255, are shown as the char with the same code.
                        if (data[i + j] >= 32 && data[i + j] != 127 && data[i + j] != 128 &&
                                !(data[i + j] > 128 && data[i + j] < 160)) tmpstr += ((char)data[i + j]).ToString();
                        else tmpstr += ".";
                    }
                    else tmpstr += " ";
                // Rows always end with CR LF, whatever Environment.NewLine is.
                retval = retval + tmpstr + "\r\n";
            }
            return retval;
        }


        //---------------------------------------------------------
        /// <summary>
        /// Write hex data of full 16 byte rows to the console,
        /// returns an empty string
        /// </summary>
        /// <param name="bdata">Input byte array</param>
        /// <param name="len">Max. number of bytes to view</param>                    
        /// <remarks>
        ///<para> LM 27.3.2013 / 14.01.2012</para>
        /// <para>CD/LM 27.3.2013 / 14.01.2012</para>
        /// </remarks>
        //---------------------------------------------------------
        public string DumpBytes(byte[] bdata, int len)
        {
            int i;
            int column = 0;   
            string chars;
            string bld = string.Empty;

            // Starts as 8 spaces with capacity 72: 16 hex pairs of 3 characters (48), the 8-space
            // gap and 16 characters (16) make 72.
            StringBuilder buffer = new StringBuilder("        ", 72);
            for (i = 0; i < len && i < bdata.Length; i++)
            {
                // Each hex pair is inserted at column*3, ahead of the gap, while the character is
                // appended at the end, so a full row reads 48 hex characters, 8 spaces, then 16
                // characters.
                buffer.Insert(column * 3, string.Format("{0:X2} ", (int)bdata[i]));
                chars = Convert.ToChar(bdata[i]).ToString();
                // Whitespace and control characters are shown as dots so a row stays on one
                // console line.
                if (char.IsWhiteSpace(Convert.ToChar(bdata[i])) || char.IsControl(Convert.ToChar(bdata[i])))
                    chars = ".";
                buffer.Append(chars);

                column++;
                // A row is written to the console only when 16 bytes have been collected; the
                // buffer is then reset to the 8-space gap for the next row.
                if (column == 16)
                {
                    Console.WriteLine(buffer);
                    buffer.Length = 0;
                    buffer.Append("        ");
                    column = 0;
                }
            }
            if (column > 0)
            {
                for (i = column; i < 16; i++)
                {
                    buffer.Insert(column * 3, "   ");
                }
            }

            return bld;
        }
        public int GetLastErrorCode()
        {
            return m_LastErrorCode;
        }
        public string GetLastErrorText()
        {
            return m_LastErrorText;
        }
    }

    //-----------------------------------------------------------------------
    ///	<summary>
    ///	    <para>Fast trace file, singleton object</para>
    ///	    <para>Usage:</para>
    ///	    <para>  - Write lines --> CTTrace.Write(...)</para>
    /// </summary>
    //-----------------------------------------------------------------------
    public static class CTTrace
    {
        /// <summary>
        /// Created when the class is first used, and shared by every caller in the process;
        /// CTTrace.Open must succeed on it before any Write call produces output.
        /// </summary>
        private static CTTraceFile m_TraceFile = new CTTraceFile();
        //-----------------------------------------------------
        public static bool IsOpen()
        {
            return m_TraceFile.IsOpen;
        }
        //-----------------------------------------------------
        public static bool Open(CTTraceData traceData)
        {
            return m_TraceFile.Open(traceData);
        }
        //-----------------------------------------------------
        public static bool Close()
        {
            return m_TraceFile.Close();
        }
        //-----------------------------------------------------
        public static bool Write(CTTraceLevel TraceLevel, int TraceDepth, string sMsg)
        {
            // Write and WriteLine differ only in whether a newline is appended to the record.
            return (m_TraceFile.Write(TraceLevel, TraceDepth, sMsg, false));
        }
        //-----------------------------------------------------
        public static bool WriteLine(CTTraceLevel TraceLevel, int TraceDepth, string sMsg)
        {
            return (m_TraceFile.Write(TraceLevel, TraceDepth, sMsg, true));
        }

        //-----------------------------------------------------
        public static bool WriteDataLine(CTTraceLevel Level, int Depth, string sMsg)
        {
            return (m_TraceFile.WriteDataLine(Level, Depth, sMsg));
        }

        //---------------------------------------------------------
        ///	<summary>Return hex data in canonic fomat for binary
        ///	    source, with printable characters shown beside it</summary>
        ///	<param name="data">Input byte array</param>
        ///	<param name="len">Max. number of bytes to view, -1 for all</param>
        /// <example>
        ///   Console.WriteLine(HexView(data, -1));
        /// </example>
        /// <remarks>
        /// <para>CD:25.07.07</para>
        ///	<para>LM:20.12.07</para>
        /// </remarks>
        //---------------------------------------------------------
        public static string HexView(byte[] data, int len)
        {
            return (m_TraceFile.HexView(data, len));
        }
        //---------------------------------------------------------
        /// <summary>
        /// Write hex data of full 16 byte rows to the console,
        /// returns an empty string
        /// </summary>
        /// <param name="data">Input byte array</param>
        /// <param name="len">Max. number of bytes to view</param>                    
        /// <remarks>
        ///<para> LM 27.3.2013 / 14.01.2012</para>
        /// <para>CD:25.07.07</para>
        ///<para>LM:20.12.07</para>
        /// </remarks>
        //---------------------------------------------------------
        public static string DumpBytes(byte[] data, int len)
        {
            return (m_TraceFile.DumpBytes(data, len));
        }
        //---------------------------------------------------------
        public static int GetLastErrorCode()
        {
            return (m_TraceFile.GetLastErrorCode());
        }
        //---------------------------------------------------------
        public static string GetLastErrorText()
        {
            return (m_TraceFile.GetLastErrorText());
        }
    }

    //-----------------------------------------------------------------------
    /// <summary>
    /// <para>wcf</para>
    /// <para>CTWCFConfig.cs</para>
    /// <para>This file contains WCF Binding and Configuration related classes. </para>
    /// <para>This file is over .NET 4.0 only</para>
    /// <para>------------------------------------------------------------------------------</para>
    /// <para> CD::       17.05.2010</para>
    /// <para> LM::       03.02.2012</para>
    /// <para> VersionId: 1.00.00</para>
    /// <para>           First version</para>
    /// <para> Precond::  -</para>
    /// <para> Postcond:: -</para>
    /// <para>------------------------------------------------------------------------------</para>
    /// </summary>
    //-----------------------------------------------------------------------
    public static class CTWCFConfig
    {
        /// <summary>
        /// Base indent depth for this class's trace lines; helpers called from the public methods
        /// log at TDV + 1 and TDV + 2 so nested steps appear indented below their caller.
        /// </summary>
        static int TDV = 1;
        //-----------------------------------------------------------------------
        /// <summary>
        /// Get WCF client bindings
        /// - Bug-Fix to cut off the "system.serviceModel" for complete WCF client bindings
        /// </summary>
        /// <returns>Binding</returns>
        /// <example>
        ///   Binding binding = CTWCFConfig.GetBinding(\"app2.config\", \"mybinding\");
        ///   Client client = new Client(binding);
        /// </example>
        /// <date> LM::       29.03.2010</date>
        /// <date> VersionId/LM:     1.0.3.0/31.08.2011</date>
        ///<remarks> 15.06.2012/LM Removed XML issues</remarks>
        //-----------------------------------------------------------------------
        public static Binding GetBinding(string configFileName, string bindingName)
        {
            // Stays null unless a binding with the requested name is found, so callers must check
            // for null; this method logs errors instead of throwing.
            Binding binding = null;
            try
            {
                // An empty or null file name or binding name skips the search entirely and returns
                // null.
                if (String.IsNullOrEmpty(configFileName) == false && String.IsNullOrEmpty(bindingName) == false)
                {
                    // Copy binding from customer ConfigFile
                    BindingsSection section = GetServiceModelBindingsSection(configFileName);
                    // If the section could not be read it is null here, and the loop's exception
                    // is caught and logged below, returning null.
                    foreach (BindingCollectionElement coll in section.BindingCollections)
                    {
                        if (coll.ConfiguredBindings.Count > 0)
                        {
                            CTTrace.WriteLine(CTTraceLevel.Event, TDV + 1, string.Format("ConfiguredBinding:{0}", coll.ConfiguredBindings[0].Name));
                            // The binding == null test stops the search after the first collection
                            // that yields a match, so a name defined under two binding types
                            // resolves to the first type enumerated.
                            if (String.IsNullOrEmpty(bindingName) == false && binding == null)
                                binding = ResolveServiceModelBinding(coll, bindingName);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                CTTrace.WriteLine(CTTraceLevel.Error, TDV, string.Format("CTWCFConfig.GetBinding(ConfigFile:{0},Binding:{1}), Exception:{2}",
                                                                                                                        configFileName, bindingName, e.ToString()));
            }
            // The outcome is logged on every path, including after an exception.
            CTTrace.WriteLine(CTTraceLevel.Event, TDV, string.Format("CTWCFConfig.GetBinding(ConfigFile:{0},Binding:{1})={2}",
                                                                                                                        configFileName, bindingName, binding != null ? "TRUE" : "FALSE"));
            return binding;
        }
        //-----------------------------------------------------------------------
        /// <summary>
        /// Just for testing BUG-fix
        /// </summary>
        /// <date> LM/CD::    03.02.2012</date>
        /// <date> VersionId: 1.0.4.0</date>
        /// <date> VersionId: 1.0.4.1 removed XML</date>
        /// <remarks> 15.06.2012/LM Removed XML issues</remarks>
        //-----------------------------------------------------------------------
        public static Binding GetBindingTest(string configFileName, string bindingName)
        {
            // Same lookup as GetBinding, but it also logs client endpoints and services, and
            // performs no empty-name check.
            Binding binding = null;
            string groupName = string.Empty;
            string hasFile = string.Empty;
            try
            {
                ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
                fileMap.ExeConfigFilename = configFileName;
                // ConfigurationUserLevel.None reads only the mapped file and the machine-level
                // settings, with no user configuration layered on top.
                Configuration cfg = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);

                hasFile = cfg.HasFile.ToString();
                ServiceModelSectionGroup smSecGrp = ServiceModelSectionGroup.GetSectionGroup(cfg);
                groupName = smSecGrp.SectionGroupName;

                // From this group we can get to the <client> and <bindings> configurations
                // Just list the client endpoint settings
                ClientSection clientSettings = smSecGrp.Client;

                CTTrace.WriteLine(CTTraceLevel.Event, TDV, string.Format("clientSettings: Endpoints:{0}", clientSettings.Endpoints.Count));
                foreach (ChannelEndpointElement ep in clientSettings.Endpoints)
                {
                    CTTrace.WriteLine(CTTraceLevel.Event, TDV, string.Format("ClientSettings: name:{0}, address:{1}, Binding:{2}, Contract:{3},",
                                                                ep.Name, ep.Address, ep.Binding, ep.Contract));
                    if (ep.Name == "XXX")
                        break;
                }

                ServicesSection svcSection = smSecGrp.Services;
                CTTrace.WriteLine(CTTraceLevel.Event, TDV, string.Format("ServiceCollection: count:{0}", svcSection.Services.Count));
                foreach (ServiceElement el in svcSection.Services)
                {
                    CTTrace.WriteLine(CTTraceLevel.Event, TDV, string.Format("  Service: name:{0}", el.ToString()));
                }

                BindingsSection bindingSection = smSecGrp.Bindings;
                CTTrace.WriteLine(CTTraceLevel.Event, TDV, string.Format("BindingCollection: count:{0}", bindingSection.BindingCollections.Count));
                foreach (BindingCollectionElement coll in bindingSection.BindingCollections)
                {
                    if (coll.ConfiguredBindings.Count > 0)
                    {
                        CTTrace.WriteLine(CTTraceLevel.Event, TDV, string.Format("  Binding: name:{0}", coll.ConfiguredBindings[0].Name));
                        // ?? keeps an earlier match when a later collection has none, while a
                        // later match replaces an earlier one; unlike GetBinding, the last
                        // collection with a match wins.
                        binding = ResolveServiceModelBinding(coll, bindingName) ?? binding;
                    }
                }
            }
            catch (Exception e)
            {
                CTTrace.WriteLine(CTTraceLevel.Error, TDV, string.Format("CTWCFConfig.GetBinding(cfgFile:{0},binding:{1}), Exception:{2}",
                                                                                                                configFileName, bindingName, e.ToString()));
            }
            CTTrace.WriteLine(CTTraceLevel.Event, TDV, string.Format("CTWCFConfig.GetBinding(cfgFile:{0},binding:{1})={2}, HasFile:{3}, GroupName:{4}",
                                                                                            configFileName, bindingName, binding != null ? "TRUE" : "FALSE", hasFile, groupName));
            return binding;
        }
        //---------------------------------------------------------
        ///	<summary>
        ///	    <para>Get default WCF binding from given address type.</para>
        ///	</summary>    
        ///	<param name="address">string</param>
        ///	<param name="isMexBinding">true -> MEX, false for normal binding</param>
        ///	<returns>
        ///	    <para>WCFBinding</para>
        /// </returns>
        /// <date> CD::       16.05.2010</date>
        /// <date> VersionId: 1.0.0.0</date>
        //---------------------------------------------------------
        public static Binding GetBindingByAddress(string address, bool isMexBinding)
        {
            Binding binding = null;

            if (isMexBinding)
            {
                if (address.StartsWith("net.tcp"))
                    binding = CreateMexNetTcpBinding();
                if (address.StartsWith("http://"))
                    binding = CreateMexHttpBinding();
                if (address.StartsWith("https://"))
                    binding = CreateMexHttpsBinding();
            }
            else
            {
                if (address.StartsWith("net.tcp"))
                    binding = CreateTcpBinding();
                if (address.StartsWith("http://"))
                    binding = CreateWsHttpBinding();
                if (address.StartsWith("https://"))
                    binding = CreateWsHttpsBinding();
            }
            CTTrace.WriteLine(CTTraceLevel.Event, TDV, string.Format("CTWCFConfig.GetBindingByAddress(address:{0},Mex:{1})={2}",
                                                                                                    address, isMexBinding ? "TRUE" : "FALSE", binding != null ? "TRUE" : "FALSE"));
            // The outcome is traced before the exception, so an unsupported address such as one
            // starting with "net.pipe" is recorded in the trace as FALSE before this throws. A
            // null address throws from StartsWith instead.
            if (binding == null)
                throw new Exception("Cannot infer binding from address, please use net.tcp or http:// address");

            return binding;
        }
        //---------------------------------------------------------

        private static BindingsSection GetServiceModelBindingsSection(string path)
        {
            // Returns null when the file cannot be opened or parsed, after logging the exception.
            BindingsSection section = null;
            string groupName = string.Empty;
            string hasFile = string.Empty;
            try
            {
                ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
                fileMap.ExeConfigFilename = path;
                Configuration cfg = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);

                // HasFile and the section group name are logged so a trace shows whether the
                // mapped file was actually found.
                hasFile = cfg.HasFile.ToString();
                ServiceModelSectionGroup smSecGrp = ServiceModelSectionGroup.GetSectionGroup(cfg);
                groupName = smSecGrp.SectionGroupName;
                section = smSecGrp.Bindings;

            }
            catch (Exception e)
            {
                CTTrace.WriteLine(CTTraceLevel.Error, TDV + 1, string.Format("CTWCFConfig.GetServiceModelBindingsSection(path:{0}), Exception:{1}",
                                                                                                                                    path, e.ToString()));
            }
            CTTrace.WriteLine(CTTraceLevel.Event, TDV, string.Format("CTWCFConfig.GetServiceModelBindingsSection(path:{0})={1}, HasFile:{2}, GroupName:{3}",
                                                                                            path, section != null ? "TRUE" : "FALSE", hasFile, groupName));
            return section;
        }

        //---------------------------------------------------------
        private static BehaviorsSection GetServiceModelBehaviorsSection(string path)
        {
            // Same steps as GetServiceModelBindingsSection, returning the behaviors section
            // instead.
            BehaviorsSection section = null;
            string groupName = string.Empty;
            string hasFile = string.Empty;
            try
            {
                ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
                fileMap.ExeConfigFilename = path;
                Configuration cfg = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);

                hasFile = cfg.HasFile.ToString();
                ServiceModelSectionGroup smSecGrp = ServiceModelSectionGroup.GetSectionGroup(cfg);
                groupName = smSecGrp.SectionGroupName;
                section = smSecGrp.Behaviors;

            }
            catch (Exception e)
            {
                CTTrace.WriteLine(CTTraceLevel.Error, TDV + 1, string.Format("CTWCFConfig.GetServiceModelBehaviorsSection(path:{0}), Exception:{1}",
                                                                                                                                              path, e.ToString()));
            }
            CTTrace.WriteLine(CTTraceLevel.Event, TDV, string.Format("CTWCFConfig.GetServiceModelBehaviorsSection(path:{0})={1}, HasFile:{2}, GroupName:{3}",
                                                                                            path, section != null ? "TRUE" : "FALSE", hasFile, groupName));
            return section;
        }
        //---------------------------------------------------------
        /// <summary>
        /// This function creates the configured binding with the given name
        /// </summary>
        /// <param name="collection">Source</param>
        /// <param name="searchFor">Name of the binding</param>
        /// <remarks> LM::03.02.2012/Removed XML</remarks>
        //---------------------------------------------------------
        private static Binding ResolveServiceModelBinding(BindingCollectionElement collection, string searchFor)
        {
            // Returns null when no configured binding in this collection has the searched name.
            Binding binding = null;
            try
            {
                if (collection.ConfiguredBindings.Count > 0) // Get Binding by known possivele bindings
                {
                    // The loop does not stop at a match, so with duplicate names the last matching
                    // element is the one returned.
                    for (int n = 0; n < collection.ConfiguredBindings.Count; n++)
                    {
                        if (collection.ConfiguredBindings[n].Name == searchFor)
                        {
                            IBindingConfigurationElement element = collection.ConfiguredBindings[n];
                            // The binding object is created from the collection's binding type
                            // through its parameterless constructor, so the result has the
                            // configured class, for example NetTcpBinding for a netTcpBinding
                            // entry.
                            Binding foundbinding = (Binding)Activator.CreateInstance(collection.BindingType);
                            foundbinding.Name = element.Name;
                            // ApplyConfiguration copies the element's configured settings onto the
                            // new instance; anything it throws is caught below and null is
                            // returned if no earlier match was kept.
                            element.ApplyConfiguration(foundbinding); // Copy settings from element to instance
                            binding = foundbinding;
                            CTTrace.WriteLine(CTTraceLevel.Event, TDV + 2, string.Format("ApplyConfiguration(Type:{0} / {1}])",
                                                                                                        collection.BindingName, collection.BindingType.ToString()));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                CTTrace.WriteLine(CTTraceLevel.Error, TDV + 2, string.Format("CTWCFConfig.ResolveServiceModelBinding(Collection:{0},SearchFor:{1}), Exception:{2}",
                                                                                                                collection.BindingName, searchFor, e.ToString()));
            }
            CTTrace.WriteLine(CTTraceLevel.Event, TDV + 1, string.Format("CTWCFConfig.ResolveServiceModelBinding(Collection:{0},SearchFor:{1})={2}",
                                                                                                            collection.BindingName, searchFor, binding != null ? "TRUE" : "FALSE"));
            return binding;
        }
        //---------------------------------------------------------
        /// <remarks> LM::03.02.2012/Removed XML</remarks>
        //---------------------------------------------------------
        private static List<IEndpointBehavior> ResolveServiceModelEndpointBehavior(BehaviorsSection section, string searchFor)
        {
            // The list is created before anything can fail, so the result is empty rather than
            // null when nothing matches or an exception is caught.
            List<IEndpointBehavior> behavior = null;
            try
            {
                behavior = new List<IEndpointBehavior>();
                // Only the first endpoint behavior in the section is checked; a behavior with the
                // searched name in any later position is not found.
                if (section.EndpointBehaviors.Count > 0 && section.EndpointBehaviors[0].Name == searchFor)
                {
                    foreach (BehaviorExtensionElement element in section.EndpointBehaviors[0])
                    {
                        // Each extension element builds its behavior through a non-public
                        // CreateBehavior method, reached here by reflection; the result is cast,
                        // so an element whose behavior is not an IEndpointBehavior throws and ends
                        // the loop, leaving the behaviors added so far.
                        object behaviorExtension = element.GetType().InvokeMember("CreateBehavior",
                                                                   BindingFlags.Instance | BindingFlags.InvokeMethod | BindingFlags.NonPublic,
                                                                   null, element, null);
                        behavior.Add((IEndpointBehavior)behaviorExtension);
                    }
                }
            }
            catch (Exception e)
            {
                CTTrace.WriteLine(CTTraceLevel.Error, TDV + 1, string.Format("CTWCFConfig.ResolveServiceModelEndpointBehavior(name:{0}), Exception:{1}",
                                                                                                                                searchFor, e.ToString()));
            }
            CTTrace.WriteLine(CTTraceLevel.Event, TDV, string.Format("CTWCFConfig.ResolveServiceModelEndpointBehavior(name:{0})={1}",
                                                                                                            searchFor, behavior != null ? "TRUE" : "FALSE"));

            return behavior;
        }
        //---------------------------------------------------------
        static Binding CreateTcpBinding()
        {
            // 25 * 1024 * 1024 allows messages of up to 26,214,400 bytes; the receive timeout is
            // two minutes.
            return new NetTcpBinding()
            {
                MaxReceivedMessageSize = 25 * 1024 * 1024,          // 25 MiB
                ReceiveTimeout = new System.TimeSpan(0, 2, 0)
            };
        }
        static Binding CreateBasicHttpBinding()
        {
            return new BasicHttpBinding();
        }
        static Binding CreateWsHttpBinding()
        {
            return new WSHttpBinding();
        }
        //---------------------------------------------------------
        static Binding CreateWsHttpsBinding()
        {
            return new WSHttpBinding(SecurityMode.Transport);
        }
        //---------------------------------------------------------
        static Binding CreateMexHttpBinding()
        {
            // The metadata exchange bindings come from WCF's MetadataExchangeBindings factory and
            // are meant for fetching service metadata, not for calling service operations.
            return MetadataExchangeBindings.CreateMexHttpBinding();
        }
        //---------------------------------------------------------
        static Binding CreateMexHttpsBinding()
        {
            return MetadataExchangeBindings.CreateMexHttpsBinding();
        }
        //---------------------------------------------------------
        static Binding CreateMexNetTcpBinding()
        {
            return MetadataExchangeBindings.CreateMexTcpBinding();
        }
    }
}
