/*
 * Extension helpers that look up a direct child element or attribute by name. They either return
 * null when it is missing, or throw an ArgumentNullException named after the child, with the
 * parent's path in the message. GetFullPath builds that path for error messages here and in
 * ResponseValueParser.
 */
using System;
using System.Xml.Linq;

namespace ZalreNix.Utilities
{
    internal static class XElementExtension
    {
        internal static XElement OptionalElement( this XElement element, string childName )
        {
            return element.Element( childName );
        }

        internal static XElement MandatoryElement( this XElement element, string childName )
        {
            var childElement = element.OptionalElement( childName );
            if ( childElement == null )
            {
                throw new ArgumentNullException( childName, string.Format("Mandatory element '{0}' does not exist in '{1}'", childName, element.GetFullPath()));
            }
            return childElement;
        }

        internal static XAttribute OptionalAttribute( this XElement element, string attributeName )
        {
            return element.Attribute( attributeName );
        }

        internal static XAttribute MandatoryAttribute( this XElement element, string attributeName )
        {
            var attribute = element.OptionalAttribute( attributeName );
            if ( attribute == null )
            {
                throw new ArgumentNullException( attributeName, string.Format( "Mandatory attribute '{0}' does not exist in '{1}'", attributeName, element.GetFullPath() ) );
            }
            return attribute;
        }

        internal static string GetFullPath(this XElement element)
        {
            var path = "";
            // AncestorsAndSelf yields the element first and then its parents, so each name is
            // prepended. For id under currentjob under machine, the path grows id, currentjob/id,
            // machine/currentjob/id.
            foreach (var elem in element.AncestorsAndSelf())
            {
                if (path.Length > 0)
                {
                    path = "/" + path;
                }

                path = elem.Name.LocalName + path;
            }
            return path;
        }
    }
}
