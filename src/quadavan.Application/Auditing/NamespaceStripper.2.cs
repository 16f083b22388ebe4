/*
 * Shortens .NET type names for display by dropping namespaces. A plain name keeps only the text
 * after its last dot. A name that contains '[' is parsed as a generic type name in reflection
 * format and rebuilt in angle-bracket form. For example,
 * "System.Collections.Generic.Dictionary`2[[System.String, mscorlib],[System.Int32, mscorlib]]"
 * becomes "Dictionary<String, Int32>".
 */
using Abp.Dependency;
using Abp.Extensions;
using System.Linq;

namespace quadavan.Auditing
{
    public class NamespaceStripper : INamespaceStripper, ITransientDependency
    {
        public string StripNameSpace(string serviceName)
        {
            // Null, empty or dot-free names are returned unchanged.
            if (serviceName.IsNullOrEmpty() || !serviceName.Contains("."))
            {
                return serviceName;
            }

            // A '[' marks a reflection-style generic argument list.
            if (serviceName.Contains("["))
            {
                return StripGenericNamespace(serviceName);
            }

            return GetTextAfterLastDot(serviceName);
        }

        /// <summary>
        /// When there is no dot, LastIndexOf returns -1, so Substring(0) returns the whole text.
        /// </summary>
        private static string GetTextAfterLastDot(string text)
        {
            var lastIndexOfDot = text.LastIndexOf('.');
            return text.Substring(lastIndexOfDot + 1);
        }

        private static string StripGenericNamespace(string serviceName)
        {
            // In the Dictionary example above, splitting on '[' and dropping empty pieces leaves
            // three parts: "…Dictionary`2", "System.String, mscorlib]," and "System.Int32,
            // mscorlib]]".
            var parts = serviceName.Split('[').Where(s => !s.IsNullOrEmpty()).ToList();

            var serviceResult = "";

            var removedParentheses = 0;
            for (var i = 0; i < parts.Count; i++)
            {
                var part = parts[i];
                // A backtick marks a generic type definition. Its short name opens "<", and the
                // counter records a bracket that still needs closing.
                if (part.Contains("`"))
                {
                    serviceResult += GetTextAfterLastDot(part.Substring(0, part.IndexOf('`'))) + "<";
                    removedParentheses += 1;
                }

                // Parts without a comma carry no assembly-qualified argument, so nothing more is
                // taken from them.
                if (!part.Contains(","))
                {
                    continue;
                }

                // The argument's full name is the text before the first comma, with the assembly
                // part dropped. "System.String, mscorlib]," gives "String".
                serviceResult += GetTextAfterLastDot(part.Substring(0, part.IndexOf(',')));

                // If the next part is also an argument, a separator follows. Otherwise this
                // argument closes the innermost open generic.
                if (i + 1 < parts.Count && parts[i + 1].Contains(","))
                {
                    serviceResult += ", ";
                }
                else
                {
                    serviceResult += ">";
                    removedParentheses -= 1;
                }
            }

            // Closes any generic that was opened but not closed inside the loop.
            for (var i = 0; i < removedParentheses; i++)
            {
                serviceResult += ">";
            }

            return serviceResult;
        }
    }
}
