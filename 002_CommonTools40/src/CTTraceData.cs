namespace CommonTools40
{
    using System;

    //-----------------------------------------------------------------------
    /// <summary>
    ///     <para>Settings of a trace file (CTTraceFile.Open), read from the
    ///     section [Trace] of an ini file:</para>
    ///     <para>  TraceFileName (default: the given name; %YYYYMMDD%, %JJJJMMTT%,
    ///     %COMPUTERNAME%, %PID% are replaced), TraceLevel (0 = no trace file),
    ///     MutexName, AppendText (TRUE/FALSE)</para>
    /// </summary>
    //-----------------------------------------------------------------------
    public class CTTraceData
    {
        private const string TraceSection = "Trace";

        public CTTraceData(CTIniFile iniFile, string defaultTraceFileName)
        {
            int traceLevel;

            TraceFileName = iniFile.IniReadValue(TraceSection, "TraceFileName", defaultTraceFileName);
            // A TraceLevel that is not a whole number counts as 0, which means no trace file.
            TraceLevel = Int32.TryParse(iniFile.IniReadValue(TraceSection, "TraceLevel", "0"), out traceLevel) ? traceLevel : 0;
            MutexName = iniFile.IniReadValue(TraceSection, "MutexName", String.Empty);
            // Only TRUE turns appending on, in any case and with blanks around it. Anything else
            // means false.
            AppendText = String.Compare(iniFile.IniReadValue(TraceSection, "AppendText", "FALSE").Trim(), "TRUE", StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Settable: after CTTraceFile.Open this holds the name with its placeholders replaced.
        /// </summary>
        public string TraceFileName { get; set; }

        public int TraceLevel { get; private set; }

        public string MutexName { get; private set; }

        public bool AppendText { get; private set; }
    }
}
