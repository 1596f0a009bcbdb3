using System;
using System.Collections.Generic;
using TXTextControl;

namespace TextControl.TPEdit
{
    /// <summary>
    /// A merge-field text ("Textergänzung") as kept in the companion CSV.
    /// </summary>
    public class Supplement
    {
        public string Name { get; set; }
        public string TextBefore { get; set; }
        public string Text { get; set; }
        public string TextAfter { get; set; }
        public int Lock { get; set; }

        /// <summary>
        /// Gives null when the list has no entry of that name.
        /// </summary>
        public static Supplement Get(List<Supplement> supplements, string name)
        {
            return supplements.Find(s => s.Name == name);
        }
    }

    /// <summary>
    /// The parts of a MERGEFIELD: its name is the first parameter, the text before follows \b, the
    /// text after follows \f, and the text is the field's text.
    /// </summary>
    public class MergeField
    {
        public const string TYPE = "MERGEFIELD";

        public string Name { get; set; }
        public string TextBefore { get; set; }
        public string Text { get; set; }
        public string TextAfter { get; set; }

        public static bool isField(ApplicationField field)
        {
            return TYPE.Equals(field.TypeName, StringComparison.OrdinalIgnoreCase);
        }

        public void FromField(ApplicationField field)
        {
            string[] parameters = field.Parameters;
            Name = parameters.Length > 0 ? parameters[0] : "";
            TextBefore = "";
            TextAfter = "";
            for (int i = 1; i + 1 < parameters.Length; i++)
            {
                if (parameters[i] == "\\b")
                    TextBefore = parameters[++i];
                else if (parameters[i] == "\\f")
                    TextAfter = parameters[++i];
            }
            Text = field.Text;
        }
    }
}
