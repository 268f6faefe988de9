/*
 * Turns custodian JSON replies into result objects. EntityBase keeps the raw text, parses it with
 * JSONHelpers.ParseJSON, records any "Error" entry and then lets the subclass read its fields in
 * Initialise. ParseJSON is a single-pass character scanner that returns scalars, numbers included,
 * as strings, nested objects as dictionaries and arrays as lists.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace CustodianCRMPlugin
{
    public abstract class EntityBase
    {
        /// <summary>
        /// This comes from the reply's "Error" key or from an exception during parsing. Callers
        /// treat null or empty as success.
        /// </summary>
        public string Error { get; protected set; }

        public string JsonResponse { get; private set; }

        /// <summary>
        /// A parse or field-read failure never escapes the constructor; the message ends up in
        /// Error unless the service already reported one.
        /// </summary>
        protected EntityBase(string json)
        {
            // The raw text is stored before parsing, so it stays available even when parsing
            // throws.
            JsonResponse = json;
            try
            {
                var parameters = JSONHelpers.ParseJSON(json);
                if (parameters.ContainsKey("Error"))
                {
                    // Error is set before Initialise runs, so the catch below keeps the service's
                    // message.
                    Error = parameters["Error"].ToString();
                }

                Initialise(parameters);
            }
            catch (Exception ex)
            {
                // If the reply has an Error key and Initialise then throws on a missing Id, Error
                // still holds the service text. A null reply or a duplicate key also ends here,
                // because Dictionary.Add throws on a duplicate.
                Error = Error ?? ex.Message;
            }
        }

        protected abstract void Initialise(Dictionary<string, object> properties);
    }

    public class ProvisionedItem : EntityBase
    {
        public string ServerRelativeUrl { get; private set; }

        public string Code { get; private set; }

        public string Id { get; private set; }

        public string Title { get; set; }

        public string ParentCode { get; set; }
        public string ParentTitle { get; set; }

        public string Number { get; set; }

        public string Status { get; set; }

        public bool IsProvisioned
        {
            // A null path, an empty path or one beginning with '[' counts as not provisioned.
            // "/sites/a" counts as provisioned.
            get { return !string.IsNullOrEmpty(ServerRelativeUrl) && !ServerRelativeUrl.StartsWith("["); }
        }

        public ProvisionedItem(string json) : base(json)
        {
        }

        /// <summary>
        /// Reads Id, Code, ServerRelativeUrl and Title with the indexer, so a missing key throws and
        /// the base constructor turns that into Error; ParentCode, ParentTitle and Status may be
        /// missing, as for an item without a parent, and then stay null.
        /// </summary>
        protected override void Initialise(Dictionary<string, object> properties)
        {
            // The "as string" cast yields null when the value is a nested object or array.
            Id = properties["Id"] as string;
            Code = properties["Code"] as string;
            ServerRelativeUrl = properties["ServerRelativeUrl"] as string;
            Title = properties["Title"] as string;
            ParentCode = properties.ContainsKey("ParentCode") ? properties["ParentCode"] as string : null;
            ParentTitle = properties.ContainsKey("ParentTitle") ? properties["ParentTitle"] as string : null;
            Status = properties.ContainsKey("Status") ? properties["Status"] as string : null;

            // Number takes priority even when its value is not text and so becomes null.
            // ParentalNumber is read only when the Number key is absent.
            if (properties.ContainsKey("Number"))
            {
                Number = properties["Number"] as string;
                return;
            }

            if (properties.ContainsKey("ParentalNumber"))
            {
                Number = properties["ParentalNumber"].ToString();
            }
        }
    }

    public class SecurityResultItem : EntityBase
    {
        public SecurityResultItem(string json) : base(json)
        {
        }

        /// <summary>
        /// The activities that use this type only check Error and copy JsonResponse.
        /// </summary>
        protected override void Initialise(Dictionary<string, object> properties)
        { }
    }

    public class JSONHelpers
    {
        public static Dictionary<string, object> ParseJSON(string json)
        {
            int end;
            return ParseJSON(json, 0, out end);
        }

        /// <summary>
        /// Returns at the '}' that closes the object begun at start and sets end to that index so
        /// the caller can resume after it. Input such as {"a":"b","n":5,"c":{"d":"e"}} yields
        /// a→"b", n→"5" and c→a dictionary holding d→"e".
        /// </summary>
        private static Dictionary<string, object> ParseJSON(string json, int start, out int end)
        {
            Dictionary<string, object> properties = new Dictionary<string, object>();
            // escbegin marks the current character as escaped so it is kept as text. escend clears
            // that state one character later.
            bool escbegin = false;
            bool escend = false;
            bool inquotes = false;
            // The key read at the last ':' is held here until its value is stored at ',', '}' or
            // ']'.
            string key = null;
            int cend;
            StringBuilder sb = new StringBuilder();
            Dictionary<string, object> child = null;
            List<object> arraylist = null;
            // A \u escape counts only after an even run of backslashes, so an escaped backslash
            // followed by 'u' stays text.
            Regex regex = new Regex(@"(?<=(?<!\\)(?:\\\\)*)\\u([0-9a-z]{4})", RegexOptions.IgnoreCase);
            int autokeyindex = 0;
            for (int i = start; i < json.Length; i++)
            {
                var c = json[i];
                if (c == '\\') escbegin = !escbegin;
                if (!escbegin)
                {
                    if (c == '"')
                    {
                        // Quote characters are never stored. Inside an array, a closing quote adds
                        // that element at once.
                        inquotes = !inquotes;
                        if (!inquotes && arraylist != null)
                        {
                            arraylist.Add(DecodeString(regex, sb.ToString()));
                            sb.Length = 0;
                        }
                        continue;
                    }
                    if (!inquotes)
                    {
                        switch (c)
                        {
                            case '{':
                                // The brace at start opens this object and is skipped. Any later
                                // brace starts a nested object, which is parsed recursively, and i
                                // then jumps to that object's closing brace.
                                if (i != start)
                                {
                                    child = ParseJSON(json, i, out cend);
                                    if (arraylist != null) arraylist.Add(child);
                                    else
                                    {
                                        properties.Add(key, child);
                                        key = null;
                                    }
                                    i = cend;
                                }
                                continue;
                            case '}':
                                end = i;
                                if (key != null)
                                {
                                    if (arraylist != null) properties.Add(key, arraylist);
                                    else properties.Add(key, DecodeString(regex, sb.ToString()));
                                }
                                return properties;
                            case '[':
                                arraylist = new List<object>();
                                continue;
                            case ']':
                                if (key == null)
                                {
                                    key = "array" + autokeyindex;
                                    autokeyindex++;
                                }
                                // Unquoted elements are still in sb here and are added undecoded,
                                // so [1,2] gives "1" and "2".
                                if (arraylist != null && sb.Length > 0)
                                {
                                    arraylist.Add(sb.ToString());
                                    sb.Length = 0;
                                }
                                properties.Add(key, arraylist);
                                arraylist = null;
                                key = null;
                                continue;
                            case ',':
                                // Inside an array, a comma only flushes an unquoted element. The
                                // array's key stays pending until ']'.
                                if (arraylist == null && key != null)
                                {
                                    properties.Add(key, DecodeString(regex, sb.ToString()));
                                    key = null;
                                    sb.Length = 0;
                                }
                                if (arraylist != null && sb.Length > 0)
                                {
                                    arraylist.Add(sb.ToString());
                                    sb.Length = 0;
                                }
                                continue;
                            case ':':
                                key = DecodeString(regex, sb.ToString());
                                sb.Length = 0;
                                continue;
                        }
                    }
                }
                sb.Append(c);
                if (escend) escbegin = false;
                if (escbegin) escend = true;
                else escend = false;
            }
            end = json.Length - 1;
            return properties;
        }

        private static string DecodeString(Regex regex, string str)
        {
            return Regex.Unescape(regex.Replace(str, match => ((char)Int32.Parse(match.Groups[1].Value, System.Globalization.NumberStyles.HexNumber)).ToString()));
        }
    }

}
