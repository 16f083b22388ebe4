// Stand-in for the ceTe.DynamicPDF package (not served here): turns a report layout and its data into a Document.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace ceTe.DynamicPDF.LayoutEngine
{
    /// <summary>
    /// The DLEX layout files the project names are not part of its source, so this layout takes
    /// the report's title from the layout's file name, prints the header values in the order they
    /// were added and lays each record set out as a table with one column per public property.
    /// </summary>
    public class DocumentLayout
    {
        private readonly string _layoutPath;

        /// <summary>
        /// The layout file is never opened here, so a path to a file that does not exist is
        /// accepted, whereas the real class reads its layout from that file.
        /// </summary>
        public DocumentLayout(string layoutPath)
        {
            if (string.IsNullOrWhiteSpace(layoutPath))
            {
                throw new ArgumentException("A report layout path is required.", nameof(layoutPath));
            }

            _layoutPath = layoutPath;
        }

        public Document Layout(NameValueLayoutData layoutData)
        {
            if (layoutData == null)
            {
                throw new ArgumentNullException(nameof(layoutData));
            }

            var document = new Document(ToWords(Path.GetFileNameWithoutExtension(_layoutPath)));
            foreach (var entry in layoutData.Values)
            {
                if (entry.Value is IEnumerable records && !(entry.Value is string))
                {
                    document.Tables.Add(LayoutTable(records));
                }
                else
                {
                    var text = FormatValue(entry.Value);
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        document.HeaderFields.Add(new KeyValuePair<string, string>(ToWords(entry.Key), text));
                    }
                }
            }

            return document;
        }

        private static DocumentTable LayoutTable(IEnumerable records)
        {
            var items = records.Cast<object>().ToList();
            var recordType = GetRecordType(records.GetType()) ?? items.FirstOrDefault(x => x != null)?.GetType();
            var properties = recordType == null
                ? new PropertyInfo[0]
                : recordType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                    .ToArray();

            var table = new DocumentTable(properties.Select(p => ToWords(p.Name)).ToList());
            foreach (var item in items)
            {
                table.Rows.Add(properties.Select(p => item == null ? "" : FormatValue(p.GetValue(item))).ToArray());
            }

            return table;
        }

        private static Type GetRecordType(Type listType)
        {
            var enumerable = listType.IsGenericType && listType.GetGenericTypeDefinition() == typeof(IEnumerable<>)
                ? listType
                : listType.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            var recordType = enumerable?.GetGenericArguments()[0];
            return recordType == typeof(object) ? null : recordType;
        }

        private static string FormatValue(object value)
        {
            switch (value)
            {
                case null:
                    return "";
                case string text:
                    return text;
                case IFormattable formattable:
                    return formattable.ToString(null, CultureInfo.CurrentCulture);
                case IEnumerable values:
                    return string.Join(", ", values.Cast<object>().Select(FormatValue));
                default:
                    return value.ToString();
            }
        }

        /// <summary>"GenerationTime" → "Generation Time", "filters" → "Filters".</summary>
        private static string ToWords(string name)
        {
            var words = new StringBuilder();
            for (var i = 0; i < name.Length; i++)
            {
                var c = name[i];
                if (c == '_')
                {
                    c = ' ';
                }
                else if (i > 0 && char.IsUpper(c) && (char.IsLower(name[i - 1]) || (i + 1 < name.Length && char.IsLower(name[i + 1]) && char.IsUpper(name[i - 1]))))
                {
                    words.Append(' ');
                }

                words.Append(i == 0 ? char.ToUpperInvariant(c) : c);
            }

            return words.ToString();
        }
    }
}
