/*
 * Keeps the documents of an editing session as serialized byte arrays keyed by control name, along
 * with a supplement list per document and a set of dirty names, and runs batch steps over them.
 * Process takes a bit mask of the int constants and runs concatenation, loading, watermarking,
 * printing, PDF export, export and saving in that fixed order. Each step works on a fresh
 * ServerTextControl filled from the cached bytes and, where the content changes, writes the result
 * back to the cache. Most steps act on the control named by CurrentControlName, while Load and
 * Concat read LoadControl and make it current when they add it to the list. Errors and hints go
 * into shared lists that Process clears at its start, and progress and cancellation pass through
 * printProgress and the cancel flag.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Printing;
using System.IO;
using System;
using TextControl.CSV;
using TXTextControl;
using System.Linq;
using TextControl.Common;
using log4net;
using TextControl.TPEdit.Print;

namespace TextControl.TPEdit

	{
	/// <summary>
	/// Implements the status and cancellation interfaces itself, so the print step can hand this
	/// object to Printing in both roles.
	/// </summary>
	public class DataModel: IStatusAdapter, ICancellation
		{
		private static readonly ILog LOGGER = LogManager.GetLogger(typeof(DataModel));

		public const string CONTROL_NAME_NEW = "*** Neu ***";

		/// <summary>
		/// Bit flags for Process, combined with bitwise OR: LOAD | WATERMARK | SAVE = 1 + 128 + 2 =
		/// 131 loads, marks and saves, always in Process's own order and never in the order the
		/// flags were written.
		/// </summary>
		public const int LOAD = 1;
		public const int SAVE = 2;
		public const int CLOSE = 4;
		public const int PRINT = 8;
		public const int EXPORT = 16;
		public const int PDFEXPORT = 32;

		public const int CONCAT = 64;
		public const int WATERMARK = 128;

		/// <summary>
		/// Only Print tests HEADER; when it is set, headers and footers are generated for sections
		/// that have none before printing.
		/// </summary>
		public const int HEADER = 16384;

		public const int USEPROGRESS = 32768;
		/// <summary>
		/// Last progress message; Process sets it to "Fertig" at its end.
		/// </summary>
		private string			state		= null;

		private string			currentControlName			= null;
		private bool			saved						= false;
		private RuntimeConfig	runtimeConfig				= null;
		private PrinterSettings printerSettings				= null;
		private BackgroundWorker backgroundWorker			= null;
		private List<string>	errors						= new List<string>();
		private List<string>	hints						= new List<string>();
		private List<Control>	controlList					= new List<Control>();
		/// <summary>
		/// Serialized document content per control name, as produced by TextControlUtils.GetData;
		/// each processing step rebuilds a ServerTextControl from these bytes.
		/// </summary>
		private Dictionary<string, byte[]> controlDataDictionary		= new Dictionary<string, byte[]>();
		/// <summary>
		/// Supplement lists per control name, filled by Load when langtext is set on the command
		/// line.
		/// </summary>
		private Dictionary<string, List<Supplement>> controlSupplementDictionary = new Dictionary<string, List<Supplement>>();
		/// <summary>
		/// Names of controls with unsaved changes; SetDirty adds a name only once, so the list acts
		/// as a set.
		/// </summary>
		private List<string> controlSectionDirty = new List<string>();

		/// <summary>
		/// Source control for Load and Concat, which read its filename, codepage and name; it must
		/// be set before Process runs either step.
		/// </summary>
		private Control loadControl = null;
		/// <summary>
		/// Target file used by both Export and CreatePDF.
		/// </summary>
		private string exportPath = null;

		private bool cancel = false;

		public DataModel(RuntimeConfig runtimeConfig)
			{
			this.runtimeConfig = runtimeConfig;
			}

		/// <summary>
		/// Resets the session to empty; runtimeConfig and the saved flag keep their values.
		/// </summary>
		public void Clear()
			{
			exportPath = null;
			loadControl = null;
			currentControlName = null;
			controlList.Clear();
			controlDataDictionary.Clear();
			controlSupplementDictionary.Clear();
			controlSectionDirty.Clear();
			printerSettings = null;
			state = null;
			errors.Clear();
			hints.Clear();
			backgroundWorker = null;
			cancel = false;
			}

		public string ExportPath
			{
			get { return exportPath; }
			set { exportPath = value; }
			}

		public Control LoadControl
			{
			get { return loadControl; }
			set { loadControl = value; }
			}

		public bool Saved
			{
			get { return saved; }
			set { saved = value; }
			}

		public List<Control> Controls
			{
			get { return controlList; }
			}

		public String CurrentControlName
			{
			get { return currentControlName; }
			set { currentControlName = value; }
			}

		/// <summary>
		/// Returns the directory part of the current control name, or the system temp path when
		/// there is no name or the name has no directory part; for example C:\docs\a.tx gives
		/// C:\docs, while the new-document marker gives the temp path.
		/// </summary>
		public String GetDocumentPath()
			{
			String path = Path.GetTempPath();

			if (!String.IsNullOrEmpty(currentControlName) && !String.IsNullOrEmpty(Path.GetDirectoryName(currentControlName)))
				{
				path = Path.GetDirectoryName(currentControlName);
				}

			return path;
			}

		public bool IsCancellationPending()
			{
			return cancel;
			}

		/// <summary>
		/// Records the message as State, forwards it to the background worker when one is attached,
		/// and logs it at debug level; Process passes -1 as percent with each step message.
		/// </summary>
		public void printProgress(int percent, String state)
			{
			this.state = state;

			if (backgroundWorker != null)
				{
				backgroundWorker.ReportProgress(percent, state);
				}

			if (LOGGER.IsDebugEnabled)
				LOGGER.Debug(state);
			}

		/// <summary>
		/// Setting true also reports the cancel message; setting false only clears the flag.
		/// Process returns false whenever the flag is still set at its end.
		/// </summary>
		public void SetCancellationPending(bool value)
			{
			this.cancel = value;
			if (value)
				printProgress(-1, "Abgebrochen...");
			}

		public BackgroundWorker BackgroundWorker
			{
			get { return backgroundWorker; }
			set { backgroundWorker = value; }
			}

		/**
		 * @return the printerSettings
		 */
		public PrinterSettings PrinterSettings
			{
			get { return printerSettings; }
			set { printerSettings = value; }
			}

		public List<String> Errors
			{
			get { return errors; }
			private set { errors = value; }
			}


		public List<String> Hints
			{
			get { return hints; }
			private set { hints = value; }
			}

		public RuntimeConfig RuntimeConfig
			{
			get { return runtimeConfig; }
			set { runtimeConfig = value; }
			}

		public String State
			{
			get { return state; }
			set { state = value; }
			}
		public bool IsDirty()
			{
			return (controlSectionDirty.Count > 0);
			}

		public bool IsDirty(String controlName)
			{
			return controlSectionDirty.Contains(controlName);
			}

		/// <summary>
		/// Returns whether the name was marked before removal.
		/// </summary>
		public bool ClearDirty(string controlName)
			{
			return controlSectionDirty.Remove(controlName);
			}


		public bool ClearDirty()
			{
			controlSectionDirty.Clear();
			return true;
			}

		/// <summary>
		/// Returns true only when the name was not marked yet.
		/// </summary>
		public bool SetDirty(string controlName)
			{
			if (!controlSectionDirty.Contains(controlName))
				{
				controlSectionDirty.Add(controlName);
				return true;
				}
			return false;
			}

		/// <summary>
		/// Returns null when nothing is cached under the name.
		/// </summary>
		public byte[] GetControlData(String controlName)
			{
			byte[] value = null;
			if (!controlDataDictionary.TryGetValue(controlName, out value))
				value = null;
			return value;
			}

		/// <summary>
		/// Returns a new empty list when none is stored; that list is not put into the dictionary,
		/// so changes to it are kept only if it is passed to UpdateControl.
		/// </summary>
		public List<Supplement> GetControlSupplements(String controlName)
			{
			List<Supplement> value = null;
			if (!controlSupplementDictionary.TryGetValue(controlName, out value))
				value = new List<Supplement>();
			return value;
			}

		/// <summary>
		/// Linear search by exact name; when several controls share a name, the last one in the
		/// list is returned, and null when none matches.
		/// </summary>
		public Control GetControl(String controlName)
			{
			Control ret = null;

			foreach (Control control in controlList)
				{
				if (controlName.Equals(control.name))
					{
					ret = control;
					}
				}

			return ret;
			}

		public bool RemoveControl(String controlName)
			{
			Control control = GetControl(controlName);

			if (control != null)
				{
				controlList.Remove(control);
				return true;
				}

			return false;
			}

		public bool RemoveControl(Control control)
			{
			return controlList.Remove(control);
			}

		public void AddControl(Control control)
			{
			controlList.Add(control);
			}

		/// <summary>
		/// Stores or replaces the cached bytes without touching controlList or the dirty set.
		/// </summary>
		public void UpdateControl(String controlName, byte[] data)
			{
			controlDataDictionary[controlName] = data;
			}

		public void UpdateControl(String controlName, List<Supplement> supplements)
			{
			controlSupplementDictionary[controlName] = supplements;
			}

		/// <summary>
		/// Moves the cached data, supplements and dirty mark from the old name to the new one, then
		/// renames the control. Data must be cached under the old name or the indexer throws
		/// KeyNotFoundException, and the new name must not be a key yet or Add throws
		/// ArgumentException.
		/// </summary>
		public void ChangeControlName(Control control, String name)
			{
			String controlName = control.name;

			// data
			byte[] data = controlDataDictionary[controlName];
			controlDataDictionary.Remove(controlName);
			controlDataDictionary.Add(name, data);

			// supplements

			if (controlSupplementDictionary.ContainsKey(controlName))
				{
				List<Supplement> supplements = controlSupplementDictionary[controlName];
				controlSupplementDictionary.Remove(controlName);
				controlSupplementDictionary.Add(name, supplements);
				}

			// dirty
			if (controlSectionDirty.Contains(controlName))
				{
				controlSectionDirty.Remove(controlName);
				controlSectionDirty.Add(name);
				}
			control.name = name;
			}

		/// <summary>
		/// Opens loadControl.filename with its codepage, the configured page settings and the
		/// default font, or the fixed font when logfont is set. The result is serialized into the
		/// cache under loadControl.name, replacing earlier bytes; returns false when LoadFromFile
		/// reports failure.
		/// </summary>
		private bool Load(int flags)
			{
			bool ret = false;
			ServerTextControl textControl = new ServerTextControl();
			textControl.Create();

			TextControl.Xml.Font font = runtimeConfig.localSettings.defaultFont;

			if (runtimeConfig.commandLine.logfont)
				font = runtimeConfig.localSettings.fixedFont;

			if (TextControlUtils.LoadFromFile(textControl, loadControl.filename, loadControl.codepage, runtimeConfig.config.page, font, errors, hints))
				{
				byte[] data = TextControlUtils.GetData(loadControl.name, textControl, errors);

				// cache data
				if (controlDataDictionary.ContainsKey(loadControl.name))
					{
					controlDataDictionary[loadControl.name] = data;
					}
				else
					{
					controlDataDictionary.Add(loadControl.name, data);
					}

				// nur wenn auf der Commandzeile gewaehlt wurde
				if (runtimeConfig.commandLine.langtext)
					{
					// Supplements read from the CSV beside the file are synced with the loaded
					// merge fields, so rows without a matching field are dropped and new fields
					// get entries.
					List<Supplement> supplements = this.LoadSupplements(loadControl.filename, runtimeConfig, errors);
					this.UpdateSupplements(supplements, textControl);

					if (controlSupplementDictionary.ContainsKey(loadControl.name))
						{
						controlSupplementDictionary[loadControl.name] = supplements;
						}
					else
						{
						controlSupplementDictionary.Add(loadControl.name, supplements);
						}
					}

				// A control already in the list keeps its entry and the current name stays
				// unchanged; only a newly added control becomes current.
				if (GetControl(loadControl.name) == null)
					{
					AddControl(loadControl);

					CurrentControlName = loadControl.name;
					}
				ret = true;
				}

			textControl.Dispose();

			return ret;
			}

		/// <summary>
		/// Joins the files in commandLine.input into one document cached under loadControl.name,
		/// prefixing each name with indir and a backslash when indir is set. Each file is loaded
		/// into includeControl, serialized and inserted into the combined document, and every input
		/// starts on a new page.
		/// </summary>
		private bool Concat(int flags)
			{
			bool ret = false;
			ServerTextControl textControl = new ServerTextControl();
			textControl.Create();

			ServerTextControl includeControl = new ServerTextControl();
			includeControl.Create();

			TextControl.Xml.Font font = runtimeConfig.localSettings.defaultFont;

			bool logfont = runtimeConfig.commandLine.logfont;

			if ( logfont ) {
				font = runtimeConfig.localSettings.fixedFont;
			}
			bool firstInput = true;
			bool done = true;
			Section newSection = null;
			foreach (string input in runtimeConfig.commandLine.input)
				{
				string inputFilename;

				if (!String.IsNullOrEmpty(runtimeConfig.commandLine.indir))
					{
					inputFilename = runtimeConfig.commandLine.indir + "\\" + input;
					}
				else
					{
					inputFilename = input;
					}

				// After one failed load, done stays false, so no later file is loaded and the
				// combined result is not cached.
				if (done)
					{
					done = TextControlUtils.LoadFromFile(includeControl, inputFilename, loadControl.codepage, runtimeConfig.config.page, font, errors, hints);
					}

				// The include's section break kinds are recorded by section order before it is
				// serialized, because the insertion does not keep them.
				int[] pageOffsets = new int[includeControl.Sections.Count];
				SectionBreakKind[] breakKinds = new SectionBreakKind[includeControl.Sections.Count];

				int i = 0;
				foreach ( Section includeSection in includeControl.Sections ) {
					pageOffsets[i] = GetPageOffset(includeControl, includeSection);
					breakKinds[i] = includeSection.Format.BreakKind;
					i++;
				}
				// The first section is forced to NewPage so each file starts on its own page; for
				// example kinds [Continuous, Continuous] are stored as [NewPage, Continuous].
				breakKinds[0] = SectionBreakKind.NewPage;
				LOGGER.DebugFormat("PageOffsets for {0}", input);
				this.debugPageOffset(includeControl);

				byte[] data = TextControlUtils.GetData(loadControl.name, includeControl, errors);

				// The first document fills the empty initial section, and every later one gets a
				// fresh new-page section appended for it to land in.
				if (!firstInput)
					textControl.Sections.Add(SectionBreakKind.NewPage);

				// newSection marks where this file's sections begin in the combined document.
				newSection = textControl.Sections.GetItem();
				TextControlUtils.SetData(loadControl.name, textControl.Selection, data, errors);

				newSection.Format.BreakKind = SectionBreakKind.NewPage;
				i = 0;
				// Sections from newSection onward take the recorded kinds in order; when
				// newSection is section 3, sections 3 and 4 receive breakKinds[0] and
				// breakKinds[1].
				foreach (Section section in textControl.Sections) {
					if (section.Number >= newSection.Number) {
						section.Format.BreakKind = breakKinds[i];
						i++;
					}
				}

				firstInput = false;

				}
			// The combined result is cached and registered only if every input loaded, with the
			// same rules as Load.
			if (done)
				{
				LOGGER.DebugFormat("PageOffsets for {0}", runtimeConfig.commandLine.document);
				this.debugPageOffset(textControl);
				byte[] data = TextControlUtils.GetData(loadControl.name, textControl, errors);


				// cache data
				if (controlDataDictionary.ContainsKey(loadControl.name))
					{
					controlDataDictionary[loadControl.name] = data;
					}
				else
					{
					controlDataDictionary.Add(loadControl.name, data);
					}

				if (GetControl(loadControl.name) == null)
					{
					AddControl(loadControl);

					CurrentControlName = loadControl.name;
					}
				ret = true;
				}

			textControl.Dispose();
			includeControl.Dispose();

			return ret;
			}

		/// <summary>
		/// For the first page of each section, logs the section number, the page number, the start
		/// number found by GetPageOffset and the page's number within its section; nothing is
		/// computed unless debug logging is on.
		/// </summary>
		public void debugPageOffset(ServerTextControl textControl)
			{
			if (LOGGER.IsDebugEnabled)
				{
				int pageOffset = 0;
				int section = -1;
				foreach (Page page in textControl.GetPages())
					{
					// Pages arrive in document order, so comparing with the previous section
					// yields one line per section.
					if (page.Section != section)
						{
						var s = textControl.Sections[page.Section];
						pageOffset = this.GetPageOffset(textControl, s);
					
						section = s.Number;
							LOGGER.DebugFormat("Section {0}, Page {1}, Start {2}, PageInSection {3}",
								s.Number,
								page.Number,
								pageOffset, 
								page.NumberInSection);
						}
					}
				}
			}

		/// <summary>
		/// Returns the start number of a page number field, checking the first-page header,
		/// first-page footer, header and footer in that order and stopping at the first nonzero
		/// value; 0 when none has such a field.
		/// </summary>
		private int GetPageOffset(ServerTextControl textControl, Section section)
			{
			int pageOffset = 0;

			HeaderFooter headerFooter;

			headerFooter = section.HeadersAndFooters.GetItem(HeaderFooterType.FirstPageHeader);
			pageOffset = GetPageOffset(textControl, section, headerFooter);

			if (pageOffset == 0)
				{
				headerFooter = section.HeadersAndFooters.GetItem(HeaderFooterType.FirstPageFooter);
				pageOffset = GetPageOffset(textControl, section, headerFooter);
				}

			if (pageOffset == 0)
				{
				headerFooter = section.HeadersAndFooters.GetItem(HeaderFooterType.Header);
				pageOffset = GetPageOffset(textControl, section, headerFooter);
				}

			if (pageOffset == 0)
				{
				headerFooter = section.HeadersAndFooters.GetItem(HeaderFooterType.Footer);
				pageOffset = GetPageOffset(textControl, section, headerFooter);
				}

			return pageOffset;
			}

		/// <summary>
		/// Uses only the first field's StartNumber; a missing header or footer, or one without
		/// fields, yields 0.
		/// </summary>
		private int GetPageOffset(ServerTextControl textControl, Section section, HeaderFooter headerFooter)
			{
			int pageOffset = 0;

			if (headerFooter != null)
				{
				if (headerFooter.PageNumberFields.Count > 0)
					{
					foreach (PageNumberField pageNumberField in headerFooter.PageNumberFields)
						{
						pageOffset = pageNumberField.StartNumber;
						break;
						}
					}
				}

			return pageOffset;
			}

		/// <summary>
		/// Turns on page-number restart for the section and writes the start number into every page
		/// number field of all four header and footer kinds.
		/// </summary>
		private void SetPageOffset(ServerTextControl textControl, Section section, int pageOffset)
			{
			section.Format.RestartPageNumbering = true;

			HeaderFooter headerFooter;

			headerFooter = section.HeadersAndFooters.GetItem(HeaderFooterType.FirstPageHeader);
			SetPageOffset(textControl, section, headerFooter, pageOffset);

			headerFooter = section.HeadersAndFooters.GetItem(HeaderFooterType.FirstPageFooter);
			SetPageOffset(textControl, section, headerFooter, pageOffset);

			headerFooter = section.HeadersAndFooters.GetItem(HeaderFooterType.Header);
			SetPageOffset(textControl, section, headerFooter, pageOffset);

			headerFooter = section.HeadersAndFooters.GetItem(HeaderFooterType.Footer);
			SetPageOffset(textControl, section, headerFooter, pageOffset);

			}

		private void SetPageOffset(ServerTextControl textControl, Section section, HeaderFooter headerFooter, int pageOffset)
			{
			if (headerFooter != null)
				{
				if (headerFooter.PageNumberFields.Count > 0)
					{
					foreach (PageNumberField pageNumberField in headerFooter.PageNumberFields)
						{
						pageNumberField.StartNumber = pageOffset;
						}
					}
				}
			}

		/// <summary>
		/// Rebuilds the current document from the cache, applies or removes the command-line
		/// watermark, and caches the result under the same name. Returns false only when no control
		/// has the current name; data must be cached for that name or the indexer throws.
		/// </summary>
		public bool Mark(int flags)
			{
			bool ret = false;
			Control control = GetControl(currentControlName);

			if (control != null)
				{
				ServerTextControl slave = new ServerTextControl();
				slave.Create();

				byte[] data = controlDataDictionary[currentControlName];

				TextControlUtils.SetData(currentControlName, slave, data, errors);

				// das ist die Konvention bei den Wasserzeichentabellen
				if ( runtimeConfig.commandLine.watermark.type == Watermark.Type.FreeText )
					{
					// erstmal alles deaktivieren
					slave.SelectAll();
					slave.ResetTextBackColor();

					// Each table cell's background is also set to transparent before the watermark
					// is added.
					foreach (TXTextControl.Table table in slave.Tables)
						{
						foreach (TXTextControl.TableCell cell in table.Cells)
							{
							cell.CellFormat.BackColor = System.Drawing.Color.Transparent;
							}
						}

					WatermarkUtils.AddWatermark(runtimeConfig.commandLine.watermark, slave, errors);
					}
				else
					{
					// Any watermark type other than FreeText removes the watermark instead.
					WatermarkUtils.DeleteWatermark(slave, errors);
					}

				data = TextControlUtils.GetData(currentControlName, slave, errors);

				controlDataDictionary[currentControlName] = data;

				ret = true;
				slave.Dispose();
				}

			return ret;
			}

		/// <summary>
		/// Writes the current document to its own filename and codepage; when langtext is set, also
		/// syncs and writes the supplement CSV. Afterwards it sets saved and clears the current
		/// name's dirty mark.
		/// </summary>
		public bool Save(int flags)
			{
			bool	ret		= false;
			Control control = GetControl(currentControlName);

			if (control != null)
				{
				ServerTextControl textControl = new ServerTextControl();
				textControl.Create();

				byte[] data = controlDataDictionary[currentControlName];

				TextControlUtils.SetData(currentControlName, textControl, data, errors);

				TextControlUtils.SaveToFile(textControl, control.filename, control.codepage, errors, hints);
				if (runtimeConfig.commandLine.langtext)
					{
					// Load caches supplements when langtext is set; a joined document has none cached
					// and starts from an empty list, filled from its merge fields.
					List<Supplement> supplements = this.GetControlSupplements(currentControlName);
					this.UpdateSupplements(supplements, textControl);

					this.SaveSupplements(control.filename, supplements);
					}

				this.saved = true;
				this.ClearDirty(currentControlName);
				ret = true;
				textControl.Dispose();
				}

			return ret;
			}

		/// <summary>
		/// Writes the current document to exportPath with the control's codepage; the cache and
		/// dirty state are not touched.
		/// </summary>
		public bool Export(int flags)
			{
			bool ret = false;
			Control control = GetControl(currentControlName);

			if (control != null)
				{
				ServerTextControl textControl = new ServerTextControl();
				textControl.Create();

				byte[] data = controlDataDictionary[currentControlName];

				TextControlUtils.SetData(currentControlName, textControl, data, errors);

				TextControlUtils.SaveToFile(textControl, exportPath, control.codepage, errors, hints);
				ret = true;
				textControl.Dispose();
				}

			return ret;
			}

		/// <summary>
		/// Renders the current document as PDF into exportPath. Any exception during image handling
		/// or saving is logged and appended to errors instead of propagating, so Process goes on
		/// with later steps.
		/// </summary>
		private void CreatePDF(int flags)
			{
			Control control = GetControl(currentControlName);

			if (control != null)
				{
				ServerTextControl textControl = new ServerTextControl();
				textControl.Create();

				byte[] data = controlDataDictionary[currentControlName];

				
				TextControlUtils.SetData(currentControlName, textControl, data, errors);

				// Bildhandling
				try
					{
					// Images whose file name is set but missing on disk are collected first and
					// replaced afterwards, so the Images collection is not changed while it is
					// enumerated.
					List<TXTextControl.Image> images = new List<TXTextControl.Image>();
					foreach (TXTextControl.Image image in textControl.Images)
						{
						if (!String.IsNullOrEmpty(image.FileName))
							{
							if (!System.IO.File.Exists(image.FileName))
								{
								images.Add(image);
								}
							}
						}
					if ( images.Count > 0 )
						{
						List<string> errorlist = new List<string>();
						// The placeholder comes from an embedded resource; each missing image gets
						// its own stream over these bytes.
						byte[] placeholder = TextControl.Common.Utils.GetBinaryResourceByName("TextControl.TPEdit.Bild.emf", errorlist);

						foreach (TXTextControl.Image image in images)
							{
		
							System.IO.MemoryStream stream = new System.IO.MemoryStream(placeholder, 0, placeholder.Length, false, true);
							TXTextControl.Image newimage = new TXTextControl.Image(stream);
							textControl.Images.Add(newimage, image.TextPosition);

							newimage.InsertionMode = image.InsertionMode;

							newimage.Location = image.Location;
							// The placeholder is scaled to the original's displayed size. An
							// original 400 wide at 50% shows 200, so a placeholder 100 wide gets
							// 200 * 100 / 100 = 200%; the int cast drops fractional percentages.
							double scaledWidth = (double) image.Size.Width * image.HorizontalScaling / 100.0;
							double scaledHeight = (double) image.Size.Height * image.VerticalScaling / 100.0;
							double scaledImageWidth = newimage.Size.Width;
							double scaledImageHeight = newimage.Size.Height;
							double scalefactorX = scaledWidth * 100 / scaledImageWidth;
							double scalefactorY = scaledHeight * 100 / scaledImageHeight;
							newimage.HorizontalScaling = (int) scalefactorX;
							newimage.VerticalScaling =  (int) scalefactorY;
							// The original is removed only after the placeholder has taken its
							// position and geometry.
							textControl.Images.Remove(image);
							}
						}
					SaveSettings settings = new SaveSettings();
					settings.ImageSaveMode = ImageSaveMode.InternalImageList;

					textControl.Save(exportPath, StreamType.AdobePDF, settings);
					}
				catch ( Exception e )
					{
					String errorString = String.Format("Fehler beim Speichern: \n{0}", e.Message);
					LOGGER.Error("Fehler beim Speichern",e); 


					errors.Add(errorString);
					}
				textControl.Dispose();
				}
			}

		/// <summary>
		/// Adds a header or footer of the given type only when the section lacks one; existing ones
		/// stay unchanged. Its left, middle and right parts come from local settings under prefix
		/// plus .Links, .Mitte and .Rechts, defaulting to empty.
		/// </summary>
		private void CreateHeaderFooter(ServerTextControl textControl, Section section, HeaderFooterType type, Control control, string prefix)
			{
			HeaderFooter headerFooter = section.HeadersAndFooters.GetItem(type);

			if (headerFooter == null)
				{
				section.HeadersAndFooters.Add(type);

				headerFooter = section.HeadersAndFooters.GetItem(type);

				if (headerFooter != null)
					{
					// Millimeters are used while measuring the printable width, and the previous
					// unit is restored at the end.
					MeasuringUnit oldUnit = textControl.PageUnit;
					textControl.PageUnit = MeasuringUnit.Millimeter;
					
					headerFooter.Activate();

					// Tab stops go at 0, the middle, and 20 short of the right edge: a page 210
					// wide with margins of 25 gives width 160 and stops at 0, 80 and 140.
					int width = (int) (textControl.PageSize.Width - textControl.PageMargins.Left - textControl.PageMargins.Right);

					int[] tabList = headerFooter.Selection.ParagraphFormat.TabPositions;

					tabList[0] = 0;
					tabList[1] = width/2;
					tabList[2] = width-20;

					// Any further tab positions in the array are zeroed.
					for (int i=3; i<tabList.Length; i++)
						{
						tabList[i] = 0;
						}

					headerFooter.Selection.ParagraphFormat.TabPositions = tabList;

					TabType[] tabTypes = headerFooter.Selection.ParagraphFormat.TabTypes;

					tabTypes[0] = TabType.LeftTab;
					tabTypes[1] = TabType.CenterTab;
					tabTypes[2] = TabType.RightTab;

					headerFooter.Selection.ParagraphFormat.TabTypes = tabTypes;

					headerFooter.Selection.FontName = "Consolas";
					headerFooter.Selection.FontSize = 220;
					headerFooter.Selection.Underline = FontUnderlineStyle.SingleAccounting;

					// A footer first gets an empty tabbed line in accounting underline and then
					// switches to thick underline for its text; a header writes its text in
					// accounting underline and then adds a line break in thick underline.
					if (type == HeaderFooterType.Footer)
						{
						headerFooter.Selection.Text = "\t\t\n";
						headerFooter.Selection.Underline = FontUnderlineStyle.ThickSingle;
						}
					string s = runtimeConfig.localSettings.GetParameter(prefix + ".Links","") + "\t" + runtimeConfig.localSettings.GetParameter(prefix + ".Mitte","") + "\t" + runtimeConfig.localSettings.GetParameter(prefix + ".Rechts","");
					headerFooter.Selection.Text = s;

					if (type == HeaderFooterType.Header)
						{
						headerFooter.Selection.Underline = FontUnderlineStyle.ThickSingle;
						headerFooter.Selection.Text = "\n";
						}

					// Placeholders are replaced after the text is written; textControl.Pages
					// supplies the total for ${Seiten}.
					this.ReplaceHeaderFooter(headerFooter, control, textControl.Pages);

					headerFooter.Deactivate();

					textControl.PageUnit = oldUnit;
					}
				}
			}

		/// <summary>
		/// Replaces ${Datei}, ${Pfad}, ${Datum}, ${Uhrzeit} and ${Seiten} in each paragraph with
		/// the file name, full path, current date, time and page total. For the new-document
		/// marker, ${Datei} keeps the marker and ${Pfad} becomes empty.
		/// </summary>
		private void ReplaceHeaderFooter(HeaderFooter headerFooter, Control control, int pages)
			{
			foreach (Paragraph paragraph in headerFooter.Paragraphs)
				{
				// The paragraph start is shifted by one to select the same characters, and the
				// whole paragraph is overwritten with the replaced text.
				headerFooter.Selection.Start = paragraph.Start-1;
				headerFooter.Selection.Length = paragraph.Length;
				string p = paragraph.Text;
				p = p.Replace("${Datei}", control.name.Equals(CONTROL_NAME_NEW) ? CONTROL_NAME_NEW : System.IO.Path.GetFileName(control.name));
				p = p.Replace("${Pfad}", control.name.Equals(CONTROL_NAME_NEW) ? "" : System.IO.Path.GetFullPath(control.name));
				p = p.Replace("${Datum}", System.DateTime.Now.ToString("dd.MM.yyyy"));
				p = p.Replace("${Uhrzeit}", System.DateTime.Now.ToString("HH:mm:ss"));
				p = p.Replace("${Seiten}", pages + "");

				headerFooter.Selection.Text = p;

				// Each ${Seite} becomes a live page number field, handled from the last occurrence
				// back so earlier offsets stay valid. In "${Seite}/5" the placeholder at offset 0
				// is deleted, p is cut to the text before it, and a field is added at the emptied
				// selection.
				while ( p.Contains("${Seite}") ) {
					int offset = p.LastIndexOf("${Seite}");

					p = p.Substring(0,offset);
					// Seitenzahl
					headerFooter.Selection.Start = paragraph.Start + offset - 1;
					headerFooter.Selection.Length = "${Seite}".Length;
					headerFooter.Selection.Text = "";

					// Fields start at 1, use numeric format and cannot be edited.
					PageNumberField textField = new PageNumberField(1, NumberFormat.Numeric);
					textField.Editable = false;
					textField.DoubledInputPosition = true;
					headerFooter.PageNumberFields.Add(textField);
					}
				}

			}

		/// <summary>
		/// Builds the current document from the cache, adds headers and footers when HEADER is set,
		/// and prints through Printing. It uses the stored printer settings, or a new
		/// PrintDocument's defaults when none are set; exceptions are logged and added to errors.
		/// </summary>
		void Print(int flags)
			{
			Control control = GetControl(currentControlName);

			if (control != null)
				{
				ServerTextControl textControl = new ServerTextControl();
				textControl.Create();

				try
					{
					byte[] data = controlDataDictionary[currentControlName];

					TextControlUtils.SetData(currentControlName, textControl, data, errors);

					if ((flags & HEADER) != 0)
						{
						this.CreateHeaderFooter(textControl, control);
						}

					PrintDocument  printDocument = new PrintDocument();

					if (printerSettings != null)
						{
						printDocument.PrinterSettings = printerSettings;
						}

					Printing p = new Printing(textControl, printDocument.PrinterSettings);

					// Printing receives this object as both its status adapter and its
					// cancellation source.
					p.StatusAdapter = this;
					p.Cancellation = this;
					
					p.Print();
					}
				catch ( Exception e )
					{
					String errorString = String.Format("Fehler beim Drucken: \n{0}", e.Message);
					LOGGER.Error("Fehler beim Drucken",e); 
					errors.Add(errorString);
					}
				textControl.Dispose();
				}
			}

		/// <summary>
		/// Gives every section that lacks them a header from the Druck.Kopf settings and a footer
		/// from the Druck.Fuss settings.
		/// </summary>
		public void CreateHeaderFooter(ServerTextControl textControl, Control control)
			{
			// find al sections
			foreach (Section section in textControl.Sections)
				{
				this.CreateHeaderFooter(textControl, section, HeaderFooterType.Header, control, "Druck.Kopf");
				this.CreateHeaderFooter(textControl, section, HeaderFooterType.Footer, control, "Druck.Fuss");
				}
			}

		public string GetSupplementFileName(string filename)
			{
			// Same directory and base name with a .CSV extension, so C:\docs\a.tx gives
			// C:\docs\a.CSV.
			return Path.GetDirectoryName(filename) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(filename) + ".CSV";
			}

		/// <summary>
		/// Reads supplements from the CSV beside the document; a missing file yields an empty list.
		/// Only records with exactly five fields are used: name, text before, text, text after and
		/// lock.
		/// </summary>
		private List<Supplement> LoadSupplements(String filename, RuntimeConfig runtimeConfig, List<String> errors)
			{
			List<Supplement> lst = new List<Supplement>();

			// read
			filename = GetSupplementFileName(filename);
			if (File.Exists(filename))
				{
				LOGGER.DebugFormat("Textergänzungen lesen aus {0}", filename);
				// Length limits come from config; the default -1, like any value up to 0, disables
				// cutting. With a limit of 10, a 14-character text keeps its first 10 characters
				// and one notice is added for that record.
				int maxlenTextBefore = (int) this.runtimeConfig.config.GetLongParameter("MergeField.textBefore.maxLength", -1);
				int maxlenText =       (int) this.runtimeConfig.config.GetLongParameter("MergeField.text.maxLength", -1);
				int maxlenTextAfter =  (int) this.runtimeConfig.config.GetLongParameter("MergeField.textAfter.maxLength", -1);
				using (CsvReader reader = new CsvReader(filename))
				while (reader.ReadNextRecord())
					{
					if (reader.Fields.Count == 5)
						{
						bool truncated = false;
						Supplement supplement = new Supplement();
						supplement.Name = reader.Fields[0];

						supplement.TextBefore = reader.Fields[1];
                        if (supplement.TextBefore != null && maxlenTextBefore > 0 && supplement.TextBefore.Length > maxlenTextBefore)
                            {
							supplement.TextBefore = supplement.TextBefore.Substring (0, maxlenTextBefore);
							truncated = true;
							}
						supplement.Text = reader.Fields[2];
						if (supplement.Text != null && maxlenText > 0 && supplement.Text.Length > maxlenText)
							{
							supplement.Text = supplement.Text.Substring(0, maxlenText);
							truncated = true;
							}
						supplement.TextAfter = reader.Fields[3];
						if (supplement.TextAfter != null && maxlenTextAfter > 0 && supplement.TextAfter.Length > maxlenTextAfter )
							{
							supplement.TextAfter = supplement.TextAfter.Substring(0, maxlenTextAfter );
							truncated = true;
							}
						// int.Parse throws on a non-numeric lock field, and nothing in this method
						// catches it.
						supplement.Lock = int.Parse(reader.Fields[4]);
						if (truncated)
							{
							errors.Add("Eine Textergänzung wurde auf die zulässige Größe begrenzt.");
							}
						lst.Add(supplement);
						}
					}
				}

			return lst;
			}

		/// <summary>
		/// Writes one five-field record per supplement, with Lock as a decimal string, to the CSV
		/// beside the document; exceptions go into errors with their message and stack trace.
		/// </summary>
		private void SaveSupplements(String filename, List<Supplement> supplements)
			{
			try 
				{
				// write
				filename = GetSupplementFileName(filename);
				LOGGER.DebugFormat("Textergänzungen schreiben auf {0}", filename);
				CsvWriter writer = new CsvWriter(filename);
				foreach (Supplement supplement in supplements)
					{
					List<String> fields = new List<String>();
					fields.Add(supplement.Name);
					fields.Add(supplement.TextBefore);
					fields.Add(supplement.Text);
					fields.Add(supplement.TextAfter);
					fields.Add(supplement.Lock+"");

					writer.WriteRecord(fields);
					}
				writer.Dispose();
				}
			catch ( Exception e )
				{
				errors.Add( String.Format("Fehler beim Schreiben der Textergänzungen: {0}\n{1}",e.Message,e.StackTrace));
				}
			
			}

		/// <summary>
		/// Syncs the current control's supplements with a live editor's fields; when none are
		/// stored, the synced list is a fresh one that is not kept.
		/// </summary>
		public void UpdateCurrentSupplements(TXTextControl.TextControl textControl)
			{
			List<Supplement> supplements = this.GetControlSupplements(currentControlName);
			this.UpdateSupplements(supplements, textControl);
			}

		private void UpdateSupplements(List<Supplement> supplements, TXTextControl.TextControl textControl)
			{
			this.UpdateSupplements(supplements, textControl.ApplicationFields);
			}


		private void UpdateSupplements(List<Supplement> supplements, ServerTextControl textControl)
			{
			this.UpdateSupplements(supplements, textControl.ApplicationFields);
			}

		/// <summary>
		/// Brings the list in line with the document's merge fields. Each field updates the
		/// supplement of the same name or adds one with Lock 0, and entries whose name matches no
		/// field are removed. Existing entries keep their Lock, and when two fields share a name
		/// the later field's texts win.
		/// </summary>
		private void UpdateSupplements(List<Supplement> supplements, ApplicationFieldCollection applicationFields)
			{
			List<string> names = new List<string>();
			// One MergeField instance is refilled for each field, and only its values are copied
			// out.
			MergeField mergeField = new MergeField();
			foreach (ApplicationField field in applicationFields)
				{
				if (MergeField.isField(field))
					{
					mergeField.FromField(field);
					Supplement supplement = Supplement.Get(supplements, mergeField.Name);
					if (supplement == null)
						{
						LOGGER.DebugFormat("Neue Textergänzung gefunden: {0}", mergeField.Name);
						supplement = new Supplement();
						supplement.Name = mergeField.Name;
						supplement.Lock = 0;
						supplements.Add(supplement);
						}
					supplement.TextBefore = mergeField.TextBefore;
					supplement.Text = mergeField.Text;
					supplement.TextAfter = mergeField.TextAfter;

					names.Add(mergeField.Name);
					}
				}

			supplements.RemoveAll(delegate(Supplement s) { return !names.Contains(s.Name); });
			}

		/// <summary>
		/// Steps run in a fixed order, and each runs only if the earlier ones succeeded. For
		/// Concat, Load and Mark the return value decides; for Print, PDF export, Export and Save
		/// only a pending cancellation stops later steps, and their failures appear in Errors.
		/// </summary>
		public bool Process(int flags)
			{
			this.Errors.Clear();
			this.Hints.Clear();
			LOGGER.Info("Prozessbearbeitung gestartet.");

			bool done = true;

			if ( done && (flags & CONCAT) != 0) 
				{
				state = "Konkatenieren...";
				printProgress(-1, state);
				done = Concat(flags);
				}

			if (done && (flags & LOAD) != 0)
				{
				state = "Laden...";
				printProgress(-1, state);
				done = Load(flags);
				}

			if ( done && (flags & WATERMARK ) != 0) 
				{
				state = "Wasserzeichen...";
				printProgress(-1, state);
				done = Mark(flags);
				}

			if ( done && (flags & PRINT ) != 0) 
				{
				state = "Drucken...";
				printProgress(-1, state);
				this.Print(flags);
				done = done && !this.IsCancellationPending();
				}

			if (done && (flags & PDFEXPORT) != 0)
				{
				state = "PDF Erzeugen...";
				printProgress(-1, state);
				CreatePDF(flags);
				done = done && !this.IsCancellationPending();
				}

			if (done && (flags & EXPORT) != 0)
				{
				state = "Exportieren...";
				printProgress(-1, state);
				Export(flags);
				done = done && !this.IsCancellationPending();
				}

			if (done && (flags & SAVE) != 0)
				{
				state = "Speichern...";
				printProgress(-1, state);
				Save(flags);
				done = done && !this.IsCancellationPending();
				}

			// When a step failed or was cancelled, an attached background worker is asked to
			// cancel.
			if ( !done && backgroundWorker != null ) {
				backgroundWorker.CancelAsync();
			}
				

			state = "Fertig";

			LOGGER.Info("Prozessbearbeitung beendet.");

			// The result depends only on the cancel flag, so a failed Load without cancellation
			// still returns true.
			return !this.IsCancellationPending();
			}
		}
	}
