// STAND-IN, not part of the product: a plain replacement for the Exchange Management Shell
// (powershell.exe with the Exchange cmdlets), a host this machine lacks. ExchangeDiscoverer
// writes a script on standard input; this answers each `Get-Xxx ... | Select-Object ... |
// ConvertTo-Csv -NoTypeInformation` statement and each `(Get-Xxx ... | Measure-Object).Count`
// from the objects in a data file: exchange-org.txt beside it, or the file that the
// EXCHANGE_SHELL_DATA environment variable names. Nothing else of PowerShell is understood.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ExchangeArchReporter.Stubs.ExchangeShell
{
    /// <summary>
    /// One cmdlet's objects: the property names in file order, and one dictionary per object.
    /// </summary>
    internal class ObjectTable
    {
        public List<string> Columns = new List<string>();
        public List<Dictionary<string, string>> Rows = new List<Dictionary<string, string>>();
    }

    internal static class Program
    {
        private static int Main()
        {
            string script = Console.In.ReadToEnd();
            string dataPath = Environment.GetEnvironmentVariable("EXCHANGE_SHELL_DATA");
            if (string.IsNullOrEmpty(dataPath))
            {
                dataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "exchange-org.txt");
            }
            Dictionary<string, ObjectTable> data = LoadData(dataPath);

            // A remote session only opens on a server of the organization. For any other host the
            // real shell, with errors silenced, prints nothing at all.
            Match remote = Regex.Match(script, @"-ConnectionUri 'http://((?:[^']|'')*)/PowerShell/'");
            if (remote.Success)
            {
                string host = remote.Groups[1].Value.Replace("''", "'");
                bool known = data.ContainsKey("Get-ExchangeServer") && data["Get-ExchangeServer"].Rows.Any(s =>
                    host.Equals(s["Name"], StringComparison.OrdinalIgnoreCase) || host.Equals(s["Fqdn"], StringComparison.OrdinalIgnoreCase));
                if (!known) return 0;
            }

            Console.OutputEncoding = new UTF8Encoding(false);
            foreach (string statement in Split(script, ';', '\n'))
            {
                RunStatement(statement.Trim(), data);
            }
            return 0;
        }

        private static void RunStatement(string statement, Dictionary<string, ObjectTable> data)
        {
            bool count = statement.StartsWith("(") && statement.EndsWith(").Count");
            if (count) statement = statement.Substring(1, statement.Length - ").Count".Length - 1);

            List<string> stages = Split(statement, '|').Select(s => s.Trim()).ToList();
            string[] words = stages[0].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Assignments, if blocks and session set-up produce no output here.
            if (words.Length == 0 || !data.ContainsKey(words[0])) return;

            ObjectTable table = data[words[0]];
            List<string> columns = table.Columns;
            IEnumerable<Dictionary<string, string>> rows = table.Rows;
            // A parameter named after a property filters on it, as -RecipientTypeDetails does;
            // the others (-Status, -ResultSize) change nothing in this data.
            for (int i = 1; i + 1 < words.Length; i++)
            {
                string name = words[i].TrimStart('-'), value = words[i + 1];
                if (words[i].StartsWith("-") && columns.Contains(name))
                {
                    rows = rows.Where(r => r[name].Equals(value, StringComparison.OrdinalIgnoreCase)).ToList();
                }
            }

            bool csv = false;
            foreach (string stage in stages.Skip(1))
            {
                if (stage.StartsWith("Select-Object", StringComparison.OrdinalIgnoreCase))
                {
                    var selected = new Dictionary<string, string>();
                    foreach (string property in Split(stage.Substring("Select-Object".Length), ','))
                    {
                        // @{N='Type';E={'OWA'}} adds a column whose value is the same constant on
                        // every object.
                        Match calculated = Regex.Match(property, @"@\{\s*N\w*\s*=\s*'([^']*)'\s*;\s*E\w*\s*=\s*\{\s*'([^']*)'\s*\}\s*\}");
                        if (calculated.Success) selected[calculated.Groups[1].Value] = calculated.Groups[2].Value;
                        else selected[property.Trim()] = null;
                    }
                    columns = selected.Keys.ToList();
                    rows = rows.Select(r => columns.ToDictionary(c => c, c =>
                        selected[c] ?? (r.TryGetValue(c, out string v) ? v : ""))).ToList();
                }
                else if (stage.StartsWith("ConvertTo-Csv", StringComparison.OrdinalIgnoreCase))
                {
                    csv = true;
                }
            }

            List<Dictionary<string, string>> objects = rows.ToList();
            if (count)
            {
                Console.WriteLine(objects.Count);
            }
            else if (csv && objects.Count > 0)
            {
                Console.WriteLine(string.Join(",", columns.Select(Quote)));
                foreach (Dictionary<string, string> row in objects)
                {
                    Console.WriteLine(string.Join(",", columns.Select(c => Quote(row[c]))));
                }
            }
        }

        private static string Quote(string value)
        {
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Splits at any of the separators that stands outside quotes, braces and brackets, so
        /// that a calculated property or a multi-line if block stays in one piece.
        /// </summary>
        private static List<string> Split(string text, params char[] separators)
        {
            var parts = new List<string>();
            var current = new StringBuilder();
            int depth = 0;
            char quote = '\0';
            foreach (char c in text)
            {
                if (quote != '\0') { if (c == quote) quote = '\0'; }
                else if (c == '\'' || c == '"') quote = c;
                else if (c == '{' || c == '(') depth++;
                else if (c == '}' || c == ')') depth--;
                else if (depth == 0 && separators.Contains(c))
                {
                    parts.Add(current.ToString());
                    current.Clear();
                    continue;
                }
                current.Append(c);
            }
            parts.Add(current.ToString());
            return parts;
        }

        /// <summary>
        /// The data file holds one section per cmdlet: a [Get-Xxx] line, a line of property names,
        /// then one line per object, the values separated by '|'. Lines starting with # are
        /// comments.
        /// </summary>
        private static Dictionary<string, ObjectTable> LoadData(string path)
        {
            var data = new Dictionary<string, ObjectTable>(StringComparer.OrdinalIgnoreCase);
            ObjectTable table = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("["))
                {
                    table = new ObjectTable();
                    data[line.Trim('[', ']')] = table;
                    continue;
                }
                List<string> values = line.Split('|').Select(v => v.Trim()).ToList();
                if (table.Columns.Count == 0)
                {
                    table.Columns = values;
                    continue;
                }
                var row = new Dictionary<string, string>();
                for (int i = 0; i < table.Columns.Count; i++)
                {
                    row[table.Columns[i]] = i < values.Count ? values[i] : "";
                }
                table.Rows.Add(row);
            }
            return data;
        }
    }
}
