using System;
using System.Collections.Specialized;
using System.Text.RegularExpressions;

namespace QUABEREL
{
    /// <summary>
    /// Parses command-line switches into a name/value table. The first value given for a name wins,
    /// and a switch with no value is stored as "true".
    /// </summary>
    class Arguments
    {
        StringDictionary Parameters;

        public Arguments(string[] Args)
        {
            Parameters = new StringDictionary();
            // Split limit 3 keeps later separators in the value, e.g. "--host=a:b" gives ["",
            // "host", "a:b"] and "/v" gives ["", "v"].
            Regex Spliter = new Regex(@"^-{1,2}|^/|=|:", RegexOptions.IgnoreCase | RegexOptions.Compiled);

            // Strips at most one leading and one trailing quote, so "'x'" becomes x and inner
            // quotes stay.
            Regex Remover = new Regex(@"^['""]?(.*?)['""]?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

            string Parameter = null;
            string[] Parts;

            foreach (string Txt in Args)
            {
                // Look for new parameters (-,/ or --) and a possible enclosed value (=,:)
                Parts = Spliter.Split(Txt, 3);
                // Text that starts with no parameter mark is a value, even with a colon in it
                if (Parts[0] != "") Parts = new string[] { Txt };

                // Length 1 is a bare value, 2 a switch alone, 3 a switch with an inline value.
                switch (Parts.Length)
                {
                    // Found a value (for the last parameter found (space separator))
                    case 1:
                        if (Parameter != null)
                        {
                            // A repeated switch keeps its first value, and the later value is
                            // still consumed.
                            if (!Parameters.ContainsKey(Parameter))
                            {
                                Parts[0] = Remover.Replace(Parts[0], "$1");
                                Parameters.Add(Parameter, Parts[0]);
                            }
                            Parameter = null;
                        }
                        // else Error: no parameter waiting for a value (skipped)
                        break;

                    // Found just a parameter
                    case 2:
                        // The last parameter is still waiting. With no value, set it to true.
                        if (Parameter != null)
                        {
                            if (!Parameters.ContainsKey(Parameter)) Parameters.Add(Parameter, "true");
                        }
                        // The switch waits here for a value in the next argument.
                        Parameter = Parts[1];
                        break;

                    // Parameter with enclosed value
                    case 3:
                        // The last parameter is still waiting. With no value, set it to true.
                        if (Parameter != null)
                        {
                            if (!Parameters.ContainsKey(Parameter)) Parameters.Add(Parameter, "true");
                        }

                        Parameter = Parts[1];

                        // Remove possible enclosing characters (",')
                        if (!Parameters.ContainsKey(Parameter))
                        {
                            Parts[2] = Remover.Replace(Parts[2], "$1");
                            Parameters.Add(Parameter, Parts[2]);
                        }

                        // An inline value completes the switch, so the next argument cannot bind
                        // to it.
                        Parameter = null;
                        break;
                }
                // else Error: only characters of parameter separators were found (skipped)
            }
            // In case a parameter is still waiting
            if (Parameter != null)
            {
                if (!Parameters.ContainsKey(Parameter)) Parameters.Add(Parameter, "true");
            }
        }

        /// <summary>
        /// StringDictionary keys are case-insensitive, and an absent switch yields null.
        /// </summary>
        public string this[string Param]
        {
            get
            {
                return (Parameters[Param]);
            }
        }
    }
}
