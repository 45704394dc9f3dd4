/*
 * Converts between lists of values and comma separated text, using its own quoting rules. CSV is a
 * string list that parses text when constructed or through AddFromCSV, and writes itself back out
 * through ToString. The static methods do the same for any list. Writing doubles every quote and
 * wraps a value in quotes when it holds a quote or a comma. Reading passes the characters through
 * AddCSVToList, and CSVtoList then converts each text field to T with a TypeConverter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;

namespace com.garmevan.console.common
{
    /// <summary>
    /// common Comma Separated Value list support. Quotes in particular will not match other implementations.
    /// </summary>
    public class CSV : System.Collections.Generic.List<string>
    {
        public CSV()
            : base()
        {
        }

        public CSV(string csv)
            : base()
        {
            AddFromCSV(csv);
        }

        /// <summary>
        /// Stores item.ToString(), so a null reference item throws instead of adding an empty
        /// entry.
        /// </summary>
        public void Add<T>(T item)
        {
            base.Add(item.ToString());
        }

        public void AddFromCSV(string csv)
        {
            AddCSVToList(csv, this, ',');
        }

        // convert the CSV into what we've got
        public override string ToString()
        {
            return CSVfromList<string>(this);
        }

        // Converts any object list to its CSV
        // string representation.
        public static string CSVfromList(IEnumerable list)
        {
            // Null items become empty fields because the separator is written before the null is
            // skipped, so a, null, b gives "a,,b".
            StringBuilder builder = new StringBuilder();
            foreach (object raw in list)
            {
                if (builder.Length > 0)
                {
                    builder.Append(',');
                }

                if (raw == null)
                {
                    continue;
                }

                // Quotes are doubled before the check, so a"b is written as "a""b". A value
                // holding only a comma, such as x,y, is written as "x,y".
                string value = raw.ToString().Replace("\"", "\"\"");

                if (value.IndexOf('"') >= 0 || value.IndexOf(',') >= 0)
                {
                    builder.Append('"');
                    builder.Append(value);
                    builder.Append('"');
                }
                else
                {
                    builder.Append(value);
                }
            }

            return builder.ToString();
        }

        // Converts any list to its CSV string representation.
        public static string CSVfromList<T>(IEnumerable<T> list)
        {
            StringBuilder builder = new StringBuilder();
            AppendCSVFromList<T>(list, builder);
            return builder.ToString();
        }

        /// <summary>
        /// Appends to the caller's builder and returns that same builder so calls can be chained.
        /// The separator depends on the flag, not on the builder's length, so text already in the
        /// builder gets no leading comma and an empty first item still keeps its place.
        /// </summary>
        public static StringBuilder AppendCSVFromList<T>(IEnumerable<T> list, StringBuilder builder)
        {
            // avoid comma at the front with the first entry
            bool startingEntry = false;
            foreach (T raw in list)
            {
                if (startingEntry)
                {
                    builder.Append(',');
                }

                // raw.ToString() throws on a null element, whereas the non-generic overload writes
                // an empty field.
                string value = raw.ToString().Replace("\"", "\"\"");

                if (value.IndexOf('"') >= 0 || value.IndexOf(',') >= 0)
                {
                    builder.Append('"');
                    builder.Append(value);
                    builder.Append('"');
                }
                else
                {
                    builder.Append(value);
                }

                startingEntry = true;
            }

            return builder;
        }

        /// <summary>
        /// Null input returns null, and empty input returns an empty list rather than one empty
        /// entry. Otherwise the text is split on the given delimiter and each trimmed field is
        /// converted to T, so CSVtoList&lt;int&gt;("1, 2") gives 1 and 2.
        /// </summary>
        public static List<T> CSVtoList<T>(string csv, char delimeter)
        {
            if (csv == null)
            {
                return null;
            }
            else if (csv.Length == 0)
            {
                return new List<T>();
            }

            CSV values = new CSV();
            AddCSVToList(csv, values, delimeter);

            List<T> vals = new List<T>(values.Count);
            foreach (string strval in values)
            {
                vals.Add(ConvertToInstance<T>(strval));
            }

            return vals;
        }

        public static List<T> CSVtoList<T>(string csv)
        {
            return CSVtoList<T>(csv, ',');
        }

        // Converts any CSV to a generic array.
        public static T[] CSVtoArray<T>(string csv) where T : System.IConvertible
        {
            return CSVtoList<T>(csv).ToArray();
        }

        /// <summary>
        /// Scans one character at a time. Each quote toggles whether delimiters count as literal
        /// text, and a quote straight after another quote is kept as one literal quote. Tracing
        /// "a""b",c gives a"b and then c. Because any pair of quotes emits a quote, "" on its own
        /// reads as a single quote character rather than an empty field. csv must not be null,
        /// since its Length is read first.
        /// </summary>
        public static void AddCSVToList(string csv, ICollection<string> entries, char delimiter)
        {
            StringBuilder builder = new StringBuilder(csv.Length);
            bool isMultiValueQuote = false;
            bool quotePrevented = false;
            foreach (char character in csv)
            {
                if (character == '\"')
                {
                    if (quotePrevented)
                    {
                        builder.Append('\"');
                    }

                    quotePrevented = !quotePrevented;
                    isMultiValueQuote = !isMultiValueQuote;
                }
                else if (character == delimiter)
                {
                    if (isMultiValueQuote)
                    {
                        builder.Append(delimiter);
                    }
                    else
                    {
                        // Each field is trimmed, including whitespace that sat inside quotes.
                        // Remove then clears the builder for the next field.
                        entries.Add(builder.ToString().Trim());
                        builder.Remove(0, builder.Length);
                    }

                    quotePrevented = false;
                }
                else
                {
                    builder.Append(character);
                    quotePrevented = false;
                }
            }

            // An odd number of quotes leaves the quoted state open, and the input is rejected.
            if (isMultiValueQuote)
            {
                throw new System.ArgumentException(string.Format("{0} does not conform to CSV standards", csv), "csv");
            }

            // The last field is always added, so "a," gives a plus an empty string, and "" gives
            // one empty entry.
            entries.Add(builder.ToString().Trim());
        }

        /// <summary>
        /// Creating a generic conversion method which is oblivious where it is to work with rather than
        /// having to create several different but basically identical methods for each and every
        /// different type you want (ie. using it like a custom type converter).
        /// </summary>
        public static T ConvertToInstance<T>(string input)
        {
            // Parsing uses the invariant culture, so 1.5 reads as a double whatever the current
            // culture is. Text the converter cannot parse raises the converter's exception to the
            // caller.
            TypeConverter converter = TypeDescriptor.GetConverter(typeof(T));
            return ((T)(converter.ConvertFromInvariantString(input)));
        }
    }

}
