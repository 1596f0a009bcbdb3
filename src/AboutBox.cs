/*
 * Fills the about dialog when it is constructed. A temporary TextControl instance reports its
 * version. The labels and the description box take their text from attributes of the executing
 * assembly, through the accessor properties below. Each accessor reads its attribute again on
 * every get. A missing attribute yields an empty string, except the title, which falls back to the
 * assembly's file name.
 */
using System;
using System.Reflection;
using System.Windows.Forms;

using TextControl.Common;
using TXTextControl;
using System.IO;
using System.Drawing;

namespace TextControl.TPEdit
{
	internal partial class AboutBox : System.Windows.Forms.Form
	{
		public AboutBox()
		{
			InitializeComponent();
            Assembly assembly = typeof(TXTextControl.TextControl).Assembly;
            // The control is created and given its handle before its version info is read. It is
            // disposed as soon as the four version parts are formatted as "Major, Minor,
            // ServicePack - Level", and it is never shown.
            TXTextControl.TextControl tx = new TXTextControl.TextControl();
            tx.CreateControl();
            TXTextControl.VersionInfo vi = tx.GetVersionInfo();
            string version = string.Format("{0}, {1}, {2} - {3}", vi.Major, vi.Minor, vi.ServicePack, vi.Level);
            tx.Dispose();

            this.Text = string.Format("Info über {0}", AssemblyName);
			labelProductName.Text = AssemblyTitle;
            labelVersion.Text = string.Format("Version {0}", AssemblyVersion);
            labelCopyright.Text = AssemblyCopyright;
            labelCompany.Text = AssemblyCompany;
            // The edit-mode label is blanked here; nothing in this constructor fills it.
            labelEditMode.Text = "";
            // The placeholders are out of argument order: {2}, the assembly description, comes
            // first. It is followed by the TextControl version, the runtime version and the file
            // location of the TextControl assembly.
            textBoxDescription.Text = string.Format("{2}\r\n\r\nTX-Version: {0}\r\n.NET: {1}\r\nLocation: {3}",
                version, Environment.Version.ToString(), AssemblyDescription, assembly.Location);

            logoPictureBox.Image = Utils.GetBitmapResourceByName("TextControl.TPEdit.renmeNix.BMP"); 
		}

		#region Accessor-Methoden für Assemblyattribute

		public string AssemblyName
		{
			get
			{
                System.Reflection.Assembly asm = Assembly.GetExecutingAssembly();
                // Takes the file name without extension from the executing assembly's CodeBase
                // URI, so a codebase ending in Editor.exe gives Editor.
                return Path.GetFileNameWithoutExtension(asm.CodeBase);
			}
		} 

        public string AssemblyTitle
		{
			get
			{
				// Zugriff auf "Title"-Attribut der Assembly
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
                if (attributes.Length > 0)
                {
                    AssemblyTitleAttribute titleAttribute = (AssemblyTitleAttribute)attributes[0];
                    // A Title attribute that is present but empty falls through to the same
                    // file-name fallback as a missing one.
                    if (titleAttribute.Title != "")
                    {
                        return titleAttribute.Title;
                    }
                }
                // Wenn kein "Title"-Attribut vorhanden ist oder dieses leer ist, den Namen der Assembly zurückgeben
                return Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
			}
		}

        public string AssemblyVersion
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }


        public string AssemblyDescription
		{
			get
			{
				// Zugriff auf "Description"-Attribut der Assembly
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
				// Only the first matching attribute is used; with none, the empty string is
				// returned.
				if (attributes.Length == 0)
					return "";
				return ((AssemblyDescriptionAttribute)attributes[0]).Description;
			}
		}

		public string AssemblyProduct
		{
			get
			{
				// Zugriff auf "Product"-Attribut der Assembly
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
				if (attributes.Length == 0)
					return "";
				return ((AssemblyProductAttribute)attributes[0]).Product;
			}
		}

		public string AssemblyCopyright
		{
			get
			{
				// Zugriff auf "Copyright"-Attribut der Assembly
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
				if (attributes.Length == 0)
					return "";
				return ((AssemblyCopyrightAttribute)attributes[0]).Copyright;
			}
		}

		public string AssemblyCompany
		{
			get
			{
				// Zugriff auf "Company"-Attribut der Assembly
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
				if (attributes.Length == 0)
					return "";
				return ((AssemblyCompanyAttribute)attributes[0]).Company;
			}
		}
		#endregion
	}
}
