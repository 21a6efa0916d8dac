namespace CommonTools40
{
    using System;
    using System.Collections.Generic;

    //-----------------------------------------------------------------------
    /// <summary>
    ///     <para>Command line arguments of the form -name:value (a bare -name
    ///     gives "true")</para>
    ///     <para>Usage: new CTArguments(args)["name"] gives the value, whatever
    ///     the case of the name, or null when it is not given</para>
    /// </summary>
    //-----------------------------------------------------------------------
    public class CTArguments
    {
        private Dictionary<string, string> m_Parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public CTArguments(string[] args)
        {
            foreach (string arg in args)
            {
                // Null and empty entries are skipped, and so is any entry without a leading dash.
                if (String.IsNullOrEmpty(arg) || arg[0] != '-')
                    continue;

                // TrimStart removes every leading dash, so --name and -name give the same name.
                string parameter = arg.TrimStart('-');
                int separator = parameter.IndexOf(':');
                if (separator < 0)
                    m_Parameters[parameter] = "true";
                else
                    m_Parameters[parameter.Substring(0, separator)] = parameter.Substring(separator + 1);
            }
        }

        public string this[string name]
        {
            get
            {
                string value;
                return m_Parameters.TryGetValue(name, out value) ? value : null;
            }
        }
    }
}
