/*
 * Plain data holder for a document's name, file, title, code page and read-only flag.
 */
using System;

namespace TextControl.TPEdit
{
    public class Control
    {
        public String name;
        public String filename;
        public String titel;
        public int codepage;
        public bool readOnly;
    }
}
