using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace TextControl.Xml
{
    /// <summary>
    /// Font as stored in the configuration and the user settings; the size is in points, the
    /// colours are HTML colours such as #FFFFFF or a colour name.
    /// </summary>
    public class Font
    {
        [XmlAttribute] public string fontName;
        [XmlAttribute] public float fontSize;
        [XmlAttribute] public bool bold;
        [XmlAttribute] public bool italic;
        [XmlAttribute] public bool strikeout;
        [XmlAttribute] public bool underline;
        [XmlAttribute] public string backgroundColor;
        [XmlAttribute] public string color;
    }

    /// <summary>
    /// Page layout in millimetres.
    /// </summary>
    public class Page
    {
        public Size size;
        public Margin margin;
        public HeaderFooterDistance headerFooterDistance;
    }

    public class Size
    {
        [XmlAttribute] public double width;
        [XmlAttribute] public double height;

        public Size()
        {
        }

        public Size(double width, double height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public class Margin
    {
        [XmlAttribute] public double left;
        [XmlAttribute] public double top;
        [XmlAttribute] public double right;
        [XmlAttribute] public double bottom;
    }

    public class HeaderFooterDistance
    {
        [XmlAttribute] public double firstPageHeaderDistance;
        [XmlAttribute] public double firstPageFooterDistance;
        [XmlAttribute] public double headerDistance;
        [XmlAttribute] public double footerDistance;
    }

    public class Parameter
    {
        [XmlAttribute] public string name;
        [XmlAttribute] public string value;
    }

    /// <summary>
    /// Named values of the configuration and the user settings; a name not present gives null.
    /// </summary>
    public class ParameterList : List<Parameter>
    {
        public string Get(string name)
        {
            Parameter parameter = Find(p => p.name == name);
            return parameter != null ? parameter.value : null;
        }

        public void Set(string name, string value)
        {
            Parameter parameter = Find(p => p.name == name);
            if (parameter == null)
            {
                parameter = new Parameter();
                parameter.name = name;
                Add(parameter);
            }
            parameter.value = value;
        }
    }
}
