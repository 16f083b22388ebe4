using Abp.Dependency;
using Abp.Extensions;
using System;
using System.Linq;

namespace quadavan.Auditing
{
    public class NamespaceStripper : INamespaceStripper, ITransientDependency
    {
        /// <summary>
        /// Shortens a type name to its simple form, e.g. "A.B.Service" gives "Service". Null, empty
        /// or dotless names come back unchanged.
        /// </summary>
        public string StripNameSpace(string serviceName)
        {
            //Check for null or empty string, or a name without a namespace.
            if (serviceName.IsNullOrEmpty() || !serviceName.Contains("."))
            {
                return serviceName;
            }

            //If the string is a generic type call StripGenericNamespace.
            if (serviceName.Contains("["))
            {
                // Handles names like "X.Dictionary`2[[System.String, lib],[System.Int32, lib]]",
                // which become "Dictionary<String, Int32>".
                return StripGenericNamespace(serviceName);
            }

            //Default action
            return GetTextAfterLastDot(serviceName);
        }

        //Helper to strip the text after the last dot.
        private static string GetTextAfterLastDot(string text)
        {
            //Strip the namespace and return only the text after the last dot.
            var lastDotIndex = text.LastIndexOf('.');
            // Without a dot, LastIndexOf gives -1, so the whole text is returned.
            return text.Substring(lastDotIndex + 1);
        }

        //Strip the namespace from generic types.
        private static string StripGenericNamespace(string serviceName)
        {
            //Split the text by "[" to separate the generic type and its arguments.
            //Remove any empty values e.g. when a namespace is not specified.
            var lstTypes = serviceName.Split('[').Where(s => !s.IsNullOrEmpty()).ToList();

            //Loop each element and strip the namespaces.
            var genericRebuild = "";
            // Counts "<" that are still open. Each one is closed after its last argument or by the
            // loop at the end.
            var bracketsLeftToClose = 0;
            for (var i = 0; i < lstTypes.Count; i++)
            {
                var y = lstTypes[i];

                //Check for the generic arity marker.
                if (y.Contains("`"))
                {
                    //Strip and rebuild the generic type.
                    genericRebuild = genericRebuild + GetTextAfterLastDot(y.Substring(0, y.IndexOf('`'))) + "<";
                    bracketsLeftToClose++;
                }

                //Check for comma.
                if (y.Contains(","))
                {
                    //Strip off the namespaces.
                    genericRebuild = genericRebuild + GetTextAfterLastDot(y.Substring(0, y.IndexOf(',')));

                    //Prevent comma from being added if its the last in the list.
                    if (i + 1 < lstTypes.Count && lstTypes[i + 1].Contains(","))
                    {
                        genericRebuild += ", ";
                    }
                    else
                    {
                        // No further argument follows, so this closes the innermost open generic.
                        genericRebuild += ">";
                        bracketsLeftToClose--;
                    }
                }
            }

            //Add any missing closing brackets.
            for (var c = 0; c < bracketsLeftToClose; c++)
            {
                // Appends any "<" left open so that the brackets always pair up.
                genericRebuild += ">";
            }
            return genericRebuild;
        }
    }
}
