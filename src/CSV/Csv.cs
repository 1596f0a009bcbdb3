/*
 * Reads and writes records of fields separated by ';'. Each ReadNextRecord call walks the input
 * one character at a time and fills Fields with one record. A quoted flag tells separators and
 * line breaks inside quotes apart from real ones. CsvWriter joins fields with ';', quotes only the
 * fields that need it and ends each record with CRLF. The writer doubles inner quotes and the
 * reader undoes that, so a written record reads back as the same fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TextControl.CSV
{
    /// <summary>
    /// One record a line, fields separated by ';'. A field in double quotes may hold ';', line
    /// breaks and doubled quotes.
    /// </summary>
    public class CsvReader : IDisposable
    {
        private TextReader reader;

        public List<string> Fields { get; private set; }

        public CsvReader(string file)
        {
            reader = new StreamReader(file, Encoding.Default);
        }

        public bool ReadNextRecord()
        {
            // A negative Peek means the end of input. In that case Fields is not replaced and
            // still holds the previous record.
            if (reader.Peek() < 0)
                return false;

            Fields = new List<string>();
            StringBuilder field = new StringBuilder();
            bool quoted = false;
            int c;
            while ((c = reader.Read()) >= 0)
            {
                // Inside quotes a doubled quote gives one quote character, and a single quote ends
                // the quoting. Characters after the closing quote still go into the same field, so
                // a"b"c reads as abc.
                if (quoted)
                {
                    if (c != '"')
                        field.Append((char)c);
                    else if (reader.Peek() == '"')
                        field.Append((char)reader.Read());
                    else
                        quoted = false;
                }
                else if (c == '"')
                    quoted = true;
                else if (c == ';')
                {
                    Fields.Add(field.ToString());
                    field.Clear();
                }
                else if (c == '\n')
                    break;
                else if (c == '\r')
                {
                    // A CR LF pair and a lone CR both end the record, and the LF of a pair is
                    // consumed here.
                    if (reader.Peek() == '\n')
                        reader.Read();
                    break;
                }
                else
                    field.Append((char)c);
            }
            // The last field is always added, even when it is empty. An empty line gives one empty
            // field, and a; gives the two fields a and an empty one.
            Fields.Add(field.ToString());
            return true;
        }

        public void Dispose()
        {
            reader.Dispose();
        }
    }

    public class CsvWriter : IDisposable
    {
        private TextWriter writer;

        public CsvWriter(string file)
        {
            writer = new StreamWriter(file, false, Encoding.Default);
        }

        public void WriteRecord(List<string> fields)
        {
            writer.Write(String.Join(";", fields.Select(Quote)));
            writer.Write("\r\n");
        }

        private static string Quote(string field)
        {
            // A null field is written as an empty field.
            field = field ?? "";
            // Only fields that hold the separator, a quote or a line break are quoted. For
            // example, x"y is written as "x""y".
            if (field.IndexOfAny(new char[] { ';', '"', '\r', '\n' }) < 0)
                return field;
            return "\"" + field.Replace("\"", "\"\"") + "\"";
        }

        public void Dispose()
        {
            writer.Dispose();
        }
    }
}
