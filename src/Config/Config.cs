/*
 * XML-serialized configuration whose root element is TPEdit. It holds fonts, a page and a list of
 * named parameters stored as parameter elements, and GetLongParameter reads one of them as a
 * number.
 */
using System;
using System.Xml.Serialization;
using TextControl.Xml;

namespace TextControl.TPEdit.Config
{
    /// <summary>
    /// The configuration TPEdit.xml beside the executable.
    /// </summary>
    [XmlRoot("TPEdit")]
    public class Config
    {
        /// <summary>Font used with /LOGFONT.</summary>
        public Font fixedFont;
        public Font defaultFont;
        public Page page;

        [XmlArrayItem("parameter")]
        public ParameterList parameters = new ParameterList();

        public long GetLongParameter(string name, long defaultValue)
        {
            string value = parameters.Get(name);
            // A missing parameter gives the default, and a value that is not a number makes
            // long.Parse throw.
            return value != null ? long.Parse(value) : defaultValue;
        }
    }
}
