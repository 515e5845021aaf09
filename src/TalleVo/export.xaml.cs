/*
 * Runs a WPF window that exports sensor recordings stored in a MongoDB database, read through
 * DBReader, to video, image and JSON-text files. Connecting lists the database's collections, and
 * picking one maps its name to a SensorType. The filter button then counts all documents and the
 * documents matching a session, a date range or no filter, and lists sensor IDs with a count for
 * each. The setters of SelectedSensor, nDocuments and nFilteredDocuments re-run CheckFilter and
 * CheckExport, so these values decide whether the Filter and Export buttons are enabled, with -1
 * meaning not counted. Export pulls documents one at a time from the same reader, writes each
 * enabled output, and re-runs the filter at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

using MongoDB.Bson;

using SenseLib.Utils;
using SenseLib.Utils.DataIO;
using SenseLib.DataFrames.Kinect;
using SenseLib.Utils.FrameOperations;


namespace TalleVo
{
	/// <summary>
	/// Interaction logic for Export.xaml
	/// </summary>

	public partial class Export : Window
	{
		// Variables.

		private const int displayFrequency			= 200;	// Display data once every displayFrequency frames.
		private const int maxTimes					= 7;	// Average time remaining over maxTimes display events.
		private DBReader reader;							// The database reader responsible for exporting the data.
		/// <summary>
		/// Milliseconds taken by each of the last maxTimes blocks of displayFrequency documents;
		/// the remaining-time estimate averages them.
		/// </summary>
		private Queue<long> holdTimes				= new Queue<long>(maxTimes);
		/// <summary>
		/// -1 means not counted yet; for _nFilteredDocuments it also means no filter applies, which
		/// export treats as exporting everything after asking the user.
		/// </summary>
		private long _nDocuments, _nFilteredDocuments;
		/// <summary>
		/// Document count per sensor ID, kept at the same index as the matching comboSensorID item.
		/// </summary>
		private List<long> nSensorID				= new List<long>(20);
		/// <summary>
		/// Null when the selected collection name matches no SensorType, which keeps the Filter
		/// button disabled.
		/// </summary>
		private SensorType? _SelectedSensor;
		/// <summary>
		/// Created in Window_Loaded and closed in Window_Unloaded; every catch block in this class
		/// logs into it.
		/// </summary>
		private Logger errorLog;



		// Properties.

		private SensorType? SelectedSensor
		{
			get { return _SelectedSensor; }
			// Every assignment re-evaluates whether the Filter button can be enabled.
			set { _SelectedSensor = value;	CheckFilter(); }
		}

		private long nDocuments
		{
			get { return _nDocuments; }
			// Assigning a count re-evaluates the Export button, so the handlers set these
			// properties rather than the backing fields.
			set { _nDocuments = value;		CheckExport(); }
		}

		private long nFilteredDocuments
		{
			get { return _nFilteredDocuments; }
			set { _nFilteredDocuments = value;		CheckExport(); }
		}



		// Methods.

		public Export()
		{
			InitializeComponent();
		}

		private async void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// Both date boxes start at the current time in a format that DateTime.Parse reads back
			// in btnFilter_Click; equal dates are rejected there, so the user must change at least
			// one.
			tbxFilterDate1.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
			tbxFilterDate2.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
			SelectedSensor = null;
			// -1 marks both counts as not computed, which keeps Export disabled until a filter
			// runs.
			nDocuments = -1;
			nFilteredDocuments = -1;
			errorLog = new Logger(25, "ExportErrors.txt", true);

			SetStatusMessage("Connecting to database...");

			// The window stays disabled while connecting, so no handler can use reader before it
			// is set.
			this.IsEnabled = false;
			await ConnectToDB();
			this.IsEnabled = true;

			SetStatusMessage("Ready.");
		}

		private void Window_Unloaded(object sender, RoutedEventArgs e)
		{
			errorLog.Close();
		}

		/// <summary>
		/// Splits milliseconds into whole hours, minutes and seconds. Example: 3725000 gives 1
		/// hour, (3725000 - 3600000) / 60000 = 2 minutes and 5 seconds, shown as 01:02:05.
		/// </summary>
		private string FormatTime(long time)
		{
			long hours = time / 3600000;
			long minutes = (time - (hours * 3600 * 1000)) / (60 * 1000);
			long seconds = (time - (hours * 3600 * 1000) - (minutes * 60 * 1000)) / 1000;

			return string.Format("{0:00}:{1:00}:{2:00}", hours, minutes, seconds);
		}

		/// <summary>
		/// Clicking the image retries the connection, which picks up a database name changed in
		/// tbxDatabase.
		/// </summary>
		private async void Image_MouseDown(object sender, MouseButtonEventArgs e)
		{
			this.IsEnabled = false;
			await ConnectToDB();
			this.IsEnabled = true;
		}

		/// <summary>
		/// Splits on every invalid file-name character and rejoins with the replacement, so "a:b"
		/// becomes "a_b" on Windows.
		/// </summary>
		private string SafeFilename(string filename, string replacement = "_")
		{
			return string.Join(replacement, filename.Split(Path.GetInvalidFileNameChars()));
		}

		/// <summary>
		/// With append the message is added to the label's current text; a null Content counts as
		/// empty.
		/// </summary>
		private void SetStatusMessage(string message, bool append = false)
		{
			if (append)
			{
				Label statusLabel	= (Label)statusBar.Items[0];
				statusLabel.Content	= statusLabel.Content?.ToString() + message;
			}
			else
			{
				((Label)statusBar.Items[0]).Content = message;
			}
		}

		/// <summary>
		/// Filtering needs a known sensor, since every query casts SelectedSensor to SensorType.
		/// </summary>
		private void CheckFilter()
		{
			btnFilter.IsEnabled = false;

			if (SelectedSensor != null)
			{
				btnFilter.IsEnabled = true;
			}
		}

		private void CheckExport()
		{
			btnExport.IsEnabled = false;
			cbxAdjustTime.IsEnabled = false;

			// A missing filter (nFilteredDocuments = -1) still allows export, but a filter that
			// matched 0 documents does not; at least one output type must also be checked.
			if (SelectedSensor != null && nDocuments > 0 && nFilteredDocuments != 0 && (cbxVideo.IsChecked == true || cbxImage.IsChecked == true || cbxText.IsChecked == true))
			{
				btnExport.IsEnabled = true;
				cbxAdjustTime.IsEnabled = true;
			}
		}

		private void ClearSensorID()
		{
			comboSensorID.Items.Clear();
			nSensorID.Clear();
			lblSensorID.Content = "";
			comboSensorID.IsEnabled = false;
		}

		private void ClearFilter()
		{
			nDocuments = -1;
			nFilteredDocuments = -1;
			lblDocuments.Content = "";
		}

		private async Task ConnectToDB()
		{
			try
			{
				// A new reader is made only when none exists or the box names a different
				// database; otherwise the existing one is reused.
				if (reader == null || reader?.DatabaseName != tbxDatabase.Text)
				{
					reader = new DBReader(tbxDatabase.Text);
				}

				// On failure the collection list keeps its old items and only the labels report
				// the problem.
				if (await reader.IsConnected(5000))
				{
					List<string> collections = await reader.GetCollections();			// Get database's collection names.
					collections.Sort();

					// Clearing the list fires comboDBTables_SelectionChanged with no selection,
					// which resets the sensor and filter state.
					comboDBTables.Items.Clear();

					foreach (string collection in collections)
					{
						comboDBTables.Items.Add(collection);
					}

					lblTable.Content = comboDBTables.Items.Count;

					if (comboDBTables.Items.Count > 0)
					{
						// Selecting the first collection runs comboDBTables_SelectionChanged,
						// which resolves its SensorType.
						comboDBTables.SelectedIndex = 0;							// Select first item in the list.
					}
				}
				else
				{
					lblTable.Content = "";
					lblDocuments.Content = "Database not found.";
				}
			}
			catch (Exception err)
			{
				// Any failure is shown and logged; reader may already point at the newly named
				// database at this point.
				MessageBox.Show("An error occurred while connecting to the database. Check the ExportErrors.txt for more details.", "Database Connection", MessageBoxButton.OK, MessageBoxImage.Error);
				errorLog.Add(err);
			}
		}

		private async Task GetSensorIDs()
		{
			try
			{
				comboSensorID.Items.Clear();
				nSensorID.Clear();

				// The cast needs a selected sensor; btnFilter, the only route here, is enabled
				// only when one is set.
				List<string> sensorIDs = await reader.Distinct((SensorType)SelectedSensor, "SensorID");		// Get sensor IDs and fill up the list.

				foreach (string sensorID in sensorIDs)
				{
					// One count query per distinct ID, added before its combo item so nSensorID
					// and comboSensorID stay index-aligned.
					nSensorID.Add(await reader.EnumDocumentsWithValue((SensorType)SelectedSensor, "SensorID", sensorID));
					comboSensorID.Items.Add(sensorID);
				}

				if (comboSensorID.Items.Count > 0)
				{
					lblSensorID.Content = comboSensorID.Items.Count;
					// Selecting the first ID runs comboSensorID_SelectionChanged, which replaces
					// nFilteredDocuments with that ID's count from nSensorID.
					comboSensorID.SelectedIndex = 0;									// Select first item in the list.
					comboSensorID.IsEnabled = true;
				}
				else
				{
					lblSensorID.Content = "";
					comboSensorID.IsEnabled = false;
				}
			}
			catch (Exception err)
			{
				MessageBox.Show("An error occurred while retrieving the sensor IDs. Check the ExportErrors.txt for more details.", "Sensor IDs", MessageBoxButton.OK, MessageBoxImage.Error);
				errorLog.Add(err);
			}
		}

		private async Task GetSessionNames()
		{
			try
			{
				comboSession.Items.Clear();

				// Distinct Session values of the selected sensor's collection fill the session
				// list.
				List<string> sessionNames = await reader.Distinct((SensorType)SelectedSensor, "Session");		// Get session names and fill up the list.

				foreach (string session in sessionNames)
				{
					comboSession.Items.Add(session);
				}

				if (comboSession.Items.Count > 0)
				{
					comboSession.SelectedIndex = 0;										// Select first item in the list.
					comboSession.IsEnabled = true;
				}
				else
				{
					comboSession.IsEnabled = false;
					SetStatusMessage("No sessions were found in the database.");
				}
			}
			catch (Exception err)
			{
				MessageBox.Show("An error occurred while retrieving the sessions. Check the ExportErrors.txt for more details.", "Sessions", MessageBoxButton.OK, MessageBoxImage.Error);
				errorLog.Add(err);
			}
		}



		// Events.

		private void comboDBTables_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Every collection change resets the sensor, the counts and the sensor IDs before
			// resolving the new collection.
			SelectedSensor = null;
			ClearFilter();
			ClearSensorID();
			// If the date radio was not already checked, this runs radioDate_Checked, which clears
			// the session list.
			radioDate.IsChecked = true;

			if (comboDBTables.SelectedIndex == -1)		// No collections.
			{
				return;
			}

			// Compares the collection name with each SensorType name for indices 0 to
			// EnumSensors() - 1. A match returns at once, while each mismatch sets the
			// unknown-device message, so that message stays only when no name matches.
			for (int i = 0; i < SensorUtils.EnumSensors(); i++)
			{
				if (comboDBTables.SelectedItem.ToString() == ((SensorType)i).ToString())	// If the combobox item is a collection.
				{
					SelectedSensor = (SensorType)i;
					SetStatusMessage("Ready.");
					return;
				}
				else
				{
					SelectedSensor = null;
					SetStatusMessage("The selected sensor does not correspond to a known device.");
				}
			}
		}

		private async void radioSession_Checked(object sender, RoutedEventArgs e)
		{
			// The null checks cover the handler firing while InitializeComponent is still creating
			// controls; SelectedSensor is needed too because GetSessionNames casts it.
			if (comboSession != null && tbxFilterDate1 != null && tbxFilterDate2 != null && SelectedSensor != null)
			{
				ClearFilter();
				ClearSensorID();

				this.IsEnabled = false;

				SetStatusMessage("Retrieving sessions...");

				await GetSessionNames();

				// Session mode turns off the date boxes; the chosen session replaces them as the
				// filter.
				tbxFilterDate1.IsEnabled = false;
				tbxFilterDate2.IsEnabled = false;

				this.IsEnabled = true;

				SetStatusMessage("Ready.");
			}
		}

		private void radioDate_Checked(object sender, RoutedEventArgs e)
		{
			if (comboSession != null && tbxFilterDate1 != null && tbxFilterDate2 != null)
			{
				ClearFilter();
				ClearSensorID();

				// Leaving session mode empties the session list, so radioSession_Checked reloads
				// it next time.
				comboSession.IsEnabled = false;
				comboSession.Items.Clear();

				tbxFilterDate1.IsEnabled = true;
				tbxFilterDate2.IsEnabled = true;
			}
		}

		private void radioNone_Checked(object sender, RoutedEventArgs e)
		{
			if (comboSession != null && tbxFilterDate1 != null && tbxFilterDate2 != null)
			{
				ClearFilter();
				ClearSensorID();

				comboSession.IsEnabled = false;
				comboSession.Items.Clear();

				tbxFilterDate1.IsEnabled = false;
				tbxFilterDate2.IsEnabled = false;
			}
		}

		private void comboSensorID_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Clearing the combo fires this with SelectedIndex -1, and nSensorID can be empty;
			// both cases change nothing.
			if (comboSensorID.SelectedIndex > -1 && nSensorID.Count > 0)
			{
				nFilteredDocuments = nSensorID[comboSensorID.SelectedIndex];
				lblDocuments.Content = nFilteredDocuments.ToString() + " / " + nDocuments.ToString() + " documents";
			}
		}

		private async void btnFilter_Click(object sender, RoutedEventArgs e)
		{
			// Old counts are cleared first, so Export stays disabled until new counts arrive.
			ClearFilter();

			if (radioSession.IsChecked == true)	// Filter by session.
			{
				this.IsEnabled = false;

				SetStatusMessage("Applying filter...");

				try
				{
					nDocuments = await reader.EnumDocuments((SensorType)SelectedSensor);
					// nDocuments is the collection total and nFilteredDocuments the number
					// matching the selected session.
					nFilteredDocuments = await reader.QueryDB((SensorType)SelectedSensor, comboSession.SelectedItem.ToString());
				}
				catch (Exception err)
				{
					nDocuments = -1;
					nFilteredDocuments = -1;
					MessageBox.Show("An error occurred during filtering. Check the ExportErrors.txt for more details.", "Filtering", MessageBoxButton.OK, MessageBoxImage.Error);
					errorLog.Add(err);
				}

				// Both counts are -1 only after an error, so sensor IDs are listed only after a
				// successful query.
				if (nFilteredDocuments > -1 && nDocuments > -1)
				{
					await GetSensorIDs();
					lblDocuments.Content = nFilteredDocuments.ToString() + " / " + nDocuments.ToString() + " documents";
				}
				else
				{
					lblDocuments.Content = "";
				}

				SetStatusMessage("Ready.");
				this.IsEnabled = true;
			}
			else if (radioDate.IsChecked == true)	// Filter by date.
			{
				// start and end keep the value of now until parsed, so the catch block can tell
				// which parse threw by comparing with now.
				DateTime now = DateTime.Now;
				DateTime start = now,
						 end = now;


				this.IsEnabled = false;

				SetStatusMessage("Applying filter...");

				try
				{
					start = DateTime.Parse(tbxFilterDate1.Text);
					end = DateTime.Parse(tbxFilterDate2.Text);

					// The date range must have end later than start; on rejection the counts stay
					// at -1 from ClearFilter.
					if (start == end)
					{
						SetStatusMessage("The start and end dates cannot be identical.");
						this.IsEnabled = true;
						return;
					}
					else if (start > end)
					{
						SetStatusMessage("The start date cannot be larger than the end date.");
						this.IsEnabled = true;
						return;
					}

					nDocuments = await reader.EnumDocuments((SensorType)SelectedSensor);
					nFilteredDocuments = await reader.QueryDB((SensorType)SelectedSensor, start, end);
				}
				catch (Exception err)
				{
					// Example: if tbxFilterDate1 cannot be parsed, start is still now and the
					// start date is reported; if only the second box fails, end is still now.
					// Database errors after both dates parsed reach the last branch.
					if (start == now)
					{
						SetStatusMessage("The start date is incorrect.");
						this.IsEnabled = true;
						return;
					}
					else if (end == now)
					{
						SetStatusMessage("The end date is incorrect.");
						this.IsEnabled = true;
						return;
					}
					else
					{
						nDocuments = -1;
						nFilteredDocuments = -1;
						MessageBox.Show("An error occurred during filtering. Check the ExportErrors.txt for more details.", "Filtering", MessageBoxButton.OK, MessageBoxImage.Error);
						errorLog.Add(err);
					}
				}

				if (nFilteredDocuments > -1 && nDocuments > -1)
				{
					await GetSensorIDs();
					lblDocuments.Content = nFilteredDocuments.ToString() + " / " + nDocuments.ToString() + " documents";
				}
				else
				{
					lblDocuments.Content = "";
				}

				SetStatusMessage("Ready.");
				this.IsEnabled = true;
			}
			else					// No filtering (count document's number).
			{
				this.IsEnabled = false;

				SetStatusMessage("Enumerating documents...");

				try
				{
					// Without a filter only the total is counted; nFilteredDocuments stays -1
					// unless GetSensorIDs selects an ID.
					nDocuments = await reader.EnumDocuments((SensorType)SelectedSensor);
				}
				catch (Exception err)
				{
					nDocuments = -1;
					nFilteredDocuments = -1;
					MessageBox.Show("An error occurred while enumerating the documents. Check the ExportErrors.txt for more details.", "Enumerating", MessageBoxButton.OK, MessageBoxImage.Error);
					errorLog.Add(err);
				}

				if (nDocuments > -1)
				{
					await GetSensorIDs();
					lblDocuments.Content = nDocuments.ToString() + " documents";
				}
				else
				{
					lblDocuments.Content = "";
				}

				SetStatusMessage("Ready.");
				this.IsEnabled = true;
			}
		}

		private void cbxVideo_Click(object sender, RoutedEventArgs e)
		{
			CheckExport();

			// Gamma correction only applies to image data, so its box is enabled when video or
			// image export is checked.
			if (cbxVideo.IsChecked == true || cbxImage.IsChecked == true)
			{
				cbxGamma.IsEnabled = true;
			}
			else
			{
				cbxGamma.IsEnabled = false;
			}
		}

		private void cbxImage_Click(object sender, RoutedEventArgs e)
		{
			CheckExport();

			if (cbxVideo.IsChecked == true || cbxImage.IsChecked == true)
			{
				cbxGamma.IsEnabled = true;
			}
			else
			{
				cbxGamma.IsEnabled = false;
			}

			// The JPEG and PNG choices only apply to image export.
			if (cbxImage.IsChecked == true)
			{
				cbxJPEG.IsEnabled = true;
				cbxPNG.IsEnabled = true;
			}
			else
			{
				cbxJPEG.IsEnabled = false;
				cbxPNG.IsEnabled = false;
			}
		}

		private void cbxJPEG_Checked(object sender, RoutedEventArgs e)
		{
			if (cbxPNG != null && cbxJPEG != null)
			{
				// Setting PNG to the opposite of JPEG keeps exactly one format chosen; the null
				// checks cover calls made while InitializeComponent is still creating the
				// controls.
				if (cbxJPEG.IsChecked == true)
				{
					cbxPNG.IsChecked = false;
				}
				else
				{
					cbxPNG.IsChecked = true;
				}
			}
		}

		private void cbxPNG_Checked(object sender, RoutedEventArgs e)
		{
			if (cbxPNG != null && cbxJPEG != null)
			{
				if (cbxPNG.IsChecked == true)
				{
					cbxJPEG.IsChecked = false;
				}
				else
				{
					cbxJPEG.IsChecked = true;
				}
			}
		}

		private void cbxAdjustTime_Click(object sender, RoutedEventArgs e)
		{
			if (cbxAdjustTime != null)
			{
				// Turning the time shift on resets comboTime to its first entry.
				if (cbxAdjustTime.IsChecked == true)
				{
					comboTime.IsEnabled = true;
					comboTime.SelectedIndex = 0;
				}
				else
				{
					comboTime.IsEnabled = false;
				}
			}
		}

		private async void btnExport_Click(object sender, RoutedEventArgs e)
		{
			if (Directory.Exists(tbxDirectory.Text) == false)
			{
				SetStatusMessage("Export directory not found.");
				return;
			}

			// Output paths are built by string concatenation, so the directory must end in a
			// separator.
			if (tbxDirectory.Text.EndsWith(Path.DirectorySeparatorChar.ToString()) == false)
			{
				tbxDirectory.Text += Path.DirectorySeparatorChar;
			}

			long docsCount = nDocuments;
			long docsCounter = 1;
			int colorWidth = 0;
			int colorHeight = 0;
			int grayWidth = 0;
			int grayHeight = 0;

			// The progress total is the filtered count when one exists; otherwise the user must
			// confirm exporting the whole collection.
			if (nFilteredDocuments != -1)
			{
				docsCount = nFilteredDocuments;
			}
			else
			{
				if (MessageBox.Show("Do you want to export all database documents without filtering?", "Export", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
				{
					return;
				}
			}

			FileWriter fileOut		= null;
			Dictionary<string, VideoWriter> vidOut = new Dictionary<string, VideoWriter>(4);
			List<string> frameIDs	= new List<string>((int)docsCount);
			BsonDocument bson		= null;
			string sensorName		= "";
			bool exportRGB,
				 exportImages,
				 exportText,
				 useGammaCorrection,
				 useJPEG;
			int delta				= 0;	// Time in hours to add to database time depending on sensor's location.
			
			try
			{
				KinectFrame kinFrame;
				byte[] data;
				Stopwatch sw;

				// With a sensor ID selected, reads are limited to that ID. This first document is
				// also the first one exported, and it sizes the Kinect images and decides which
				// video streams exist.
				if (comboSensorID.SelectedIndex > -1)
				{
					bson = await reader.ReadDocument(comboSensorID.SelectedValue.ToString());
				}
				else
				{
					bson = await reader.ReadDocument();
				}

				if (bson == null)
				{
					MessageBox.Show("Could not retrieve any documents from the database.", "Export", MessageBoxButton.OK, MessageBoxImage.Warning);
					return;
				}

				if (SelectedSensor == SensorType.Kinect)
				{
					colorWidth		= bson["WidthColor"].ToInt32();
					colorHeight		= bson["HeightColor"].ToInt32();
					grayWidth		= bson["WidthGray"].ToInt32();
					grayHeight		= bson["HeightGray"].ToInt32();
				}

				exportRGB			= cbxVideo.IsChecked == true;
				exportImages		= cbxImage.IsChecked == true;
				exportText			= cbxText.IsChecked == true;
				// Gamma is applied only when its box is both enabled and checked, so a check left
				// on a disabled box is ignored.
				useGammaCorrection	= cbxGamma.IsEnabled == true && cbxGamma.IsChecked == true;
				// JPEG is used whenever PNG is not checked.
				useJPEG				= cbxPNG.IsChecked != true;

				if (cbxAdjustTime.IsChecked == true && comboTime.SelectedIndex > -1)
				{
					try
					{
						// The selected value prints as the item's type name followed by its text.
						// Example: "System.Windows.Controls.ListBoxItem: UTC+2" leaves "+2", so
						// delta = 2; plain "UTC" leaves an empty string, Parse throws, and delta
						// stays 0.
						delta = Int32.Parse(comboTime.SelectedValue.ToString().Replace("System.Windows.Controls.ListBoxItem: UTC", ""));		// E.g. UTC+2 => UTC is the default.
					}
					catch (Exception)
					{
						delta = 0;
					}
				}

				if (comboSensorID.SelectedIndex > -1)		// SensorID is used in file naming.
				{
					// The sensor ID, made file-name safe, goes into every output name; with no ID
					// it stays empty.
					sensorName = comboSensorID.SelectedValue.ToString();
					sensorName = SafeFilename(sensorName);
				}



				// Prepare for export.

				pbar.Maximum = docsCount;

				// One writer is opened per image field present in the first document, keyed by
				// stream; later documents missing that field add no frame.
				if (exportRGB == true)
				{
					if (SelectedSensor == SensorType.Kinect)
					{
						if (bson["ColorImage"] != BsonNull.Value)
						{
							vidOut.Add("ColorKinect", new VideoWriter(tbxDirectory.Text + "Kinect " + sensorName + " Color.avi", colorWidth, colorHeight, ColorTypes.Color, 30));
						}

						if (bson["DepthImage"] != BsonNull.Value)
						{
							vidOut.Add("DepthKinect", new VideoWriter(tbxDirectory.Text + "Kinect " + sensorName + " Depth.avi", grayWidth, grayHeight, ColorTypes.Gray, 30));
						}

						if (bson["InfraImage"] != BsonNull.Value)
						{
							vidOut.Add("InfraKinect", new VideoWriter(tbxDirectory.Text + "Kinect " + sensorName + " Infrared.avi", grayWidth, grayHeight, ColorTypes.Gray, 30));
						}

						if (bson["BodyImage"] != BsonNull.Value)
						{
							vidOut.Add("BodyKinect", new VideoWriter(tbxDirectory.Text + "Kinect " + sensorName + " Body.avi", grayWidth, grayHeight, ColorTypes.GrayRange, 30));
						}
					}

					// Sensors other than Kinect open no writer, so video export stops here for
					// them.
					if (vidOut.Count == 0)
					{
						MessageBox.Show("The export video option is selected, but no images could be found.", "Export", MessageBoxButton.OK, MessageBoxImage.Warning);
						return;
					}
				}

				if (exportText == true)
				{
					if (comboSensorID.SelectedIndex > -1)
					{
						// The sensor name is passed only when an ID is selected, matching the
						// naming of the video and image outputs.
						fileOut = new FileWriter(tbxDirectory.Text, (SensorType)SelectedSensor, sensorName, false);
					}
					else
					{
						fileOut = new FileWriter(tbxDirectory.Text, (SensorType)SelectedSensor, "", false);
					}
				}

				// Returns before this line leave the window enabled; after it, the lines following
				// the finally block re-enable it, also after an error.
				this.IsEnabled = false;

				SetStatusMessage("Exporting data...");



				// Export data.

				kinFrame = new KinectFrame(colorWidth / 1920f, grayWidth / 512f);
				sw = new Stopwatch();
				sw.Start();

				// Handles the already-read first document, then each next one, until the reader
				// returns null or its EoF marker.
				while (bson != null && bson != reader.EoF)
				{
					// Save video frames.

					if (exportRGB == true && vidOut.ContainsKey("ColorKinect") == true)		// Write RGB.
					{
						BsonValue temp = bson["ColorImage"];

						if (temp != BsonNull.Value)
						{
							data = temp.AsByteArray;
							// DecompressImage updates colorWidth and colorHeight through ref, so
							// the later transforms and the text export use the decompressed size.
							data = Decompress.DecompressImage(data, ref colorWidth, ref colorHeight, ColorTypes.Color);

							kinFrame.ColorImage = data;
							kinFrame.BodyFrame = reader.ExtractBodyFrame(bson);

							// The skeleton is drawn before the left-right flip and the tracking
							// text after it, so the text is not mirrored.
							data = Transform.SkeletonToColor(kinFrame, ColorTypes.Color, true, 2);		// Overlay person's skeleton, if present.
							data = Transform.FlipLR(data, colorWidth, colorHeight, ColorTypes.Color);
							data = Transform.TextToColor(data, kinFrame, "Person ", true, 0.5, false);	// Overlay person's tracking ID.

							// The caption shows the document _id in UTC shifted by delta hours;
							// frameIDs records the unshifted UTC time with the frame counter.
							vidOut["ColorKinect"].WriteFrame(data, bson["_id"].ToUniversalTime().AddHours(delta).ToString("yyyy-MM-dd HH:mm:ss:fff") + " - frame: " + docsCounter.ToString());
							frameIDs.Add(bson["_id"].ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss:fff") + " @ " + docsCounter.ToString());
						}
					}

					if (exportRGB == true && vidOut.ContainsKey("DepthKinect") == true)		// Write depth.
					{
						BsonValue temp = bson["DepthImage"];

						if (temp != BsonNull.Value)
						{
							data = temp.AsByteArray;
							data = Decompress.DecompressImage(data, ref grayWidth, ref grayHeight, ColorTypes.Gray);

							kinFrame.DepthImage = data;
							kinFrame.BodyFrame = reader.ExtractBodyFrame(bson);

							data = Transform.SkeletonToGray(data, kinFrame, ColorTypes.Gray, true, 2);	// Overlay person's skeleton, if present.
							data = Transform.FlipLR(data, grayWidth, grayHeight, ColorTypes.Gray);
							data = Transform.TextToGray(data, kinFrame, "Person ", true, 0.5, false);		// Overlay person's tracking ID.

							vidOut["DepthKinect"].WriteFrame(data, bson["_id"].ToUniversalTime().AddHours(delta).ToString("yyyy-MM-dd HH:mm:ss:fff") + " - frame: " + docsCounter.ToString());
						}
					}

					if (exportRGB == true && vidOut.ContainsKey("InfraKinect") == true)	// Write infrared.
					{
						BsonValue temp = bson["InfraImage"];

						if (temp != BsonNull.Value)
						{
							data = temp.AsByteArray;
							data = Decompress.DecompressImage(data, ref grayWidth, ref grayHeight, ColorTypes.Gray);
							data = Transform.FlipLR(data, grayWidth, grayHeight, ColorTypes.Gray);

							if (useGammaCorrection == true)
							{
								// Infrared video frames use gamma 0.6 when correction is on.
								data = Transform.GammaCorrection(data, grayWidth, grayHeight, 0.6);
							}

							vidOut["InfraKinect"].WriteFrame(data, null);					// No text in the images.
						}
					}

					if (exportRGB == true && vidOut.ContainsKey("BodyKinect") == true)	// Write body index.
					{
						BsonValue temp = bson["BodyImage"];

						if (temp != BsonNull.Value)
						{
							data = temp.AsByteArray;
							data = Decompress.DecompressImage(data, ref grayWidth, ref grayHeight, ColorTypes.GrayRange);
							data = Transform.FlipLR(data, grayWidth, grayHeight, ColorTypes.GrayRange);

							vidOut["BodyKinect"].WriteFrame(data, null);					// No text in the images.
						}
					}



					// Save image frames.

					if (exportImages == true)
					{
						// Dots replace the colons of the caption format because colons are not
						// allowed in Windows file names; each image is named "counter. timestamp"
						// inside a folder per stream.
						string fileName = bson["_id"].ToUniversalTime().AddHours(delta).ToString("yyyy-MM-dd HH.mm.ss.fff");

						if (SelectedSensor == SensorType.Kinect)
						{
							BsonValue temp = bson["ColorImage"];

							if (temp != BsonNull.Value)
							{
								data = temp.AsByteArray;
								data = Decompress.DecompressImage(data, ref colorWidth, ref colorHeight, ColorTypes.Color);
								data = Transform.FlipLR(data, colorWidth, colorHeight, ColorTypes.Color);

								if (useJPEG == false)
								{
									DataIO.SavePng(tbxDirectory.Text + "Kinect " + sensorName + " Color" + Path.DirectorySeparatorChar + docsCounter.ToString() + ". " + fileName + ".png", data, colorWidth, colorHeight, System.Windows.Media.PixelFormats.Bgra32);
								}
								else
								{
									DataIO.SaveJpeg(tbxDirectory.Text + "Kinect " + sensorName + " Color" + Path.DirectorySeparatorChar + docsCounter.ToString() + ". " + fileName + ".jpg", data, colorWidth, colorHeight, System.Windows.Media.PixelFormats.Bgra32, 100);
								}
							}

							temp = bson["DepthImage"];

							if (temp != BsonNull.Value)
							{
								data = temp.AsByteArray;
								data = Decompress.DecompressImage(data, ref grayWidth, ref grayHeight, ColorTypes.Gray);
								data = Transform.FlipLR(data, grayWidth, grayHeight, ColorTypes.Gray);

								if (useGammaCorrection == true)
								{
									data = Transform.GammaCorrection(data, grayWidth, grayHeight, 0.6);
								}

								// Depth images are always PNG at Gray16, whatever the JPEG choice.
								DataIO.SavePng(tbxDirectory.Text + "Kinect " + sensorName + " Depth" + Path.DirectorySeparatorChar + docsCounter.ToString() + ". " + fileName + ".png", data, grayWidth, grayHeight, System.Windows.Media.PixelFormats.Gray16);
							}

							temp = bson["InfraImage"];

							if (temp != BsonNull.Value)
							{
								data = temp.AsByteArray;
								data = Decompress.DecompressImage(data, ref grayWidth, ref grayHeight, ColorTypes.Gray);
								data = Transform.FlipLR(data, grayWidth, grayHeight, ColorTypes.Gray);

								if (useGammaCorrection == true)
								{
									// Infrared images use gamma 0.8, while infrared video frames
									// use 0.6.
									data = Transform.GammaCorrection(data, grayWidth, grayHeight, 0.8);
								}

								DataIO.SavePng(tbxDirectory.Text + "Kinect " + sensorName + " Infrared" + Path.DirectorySeparatorChar + docsCounter.ToString() + ". " + fileName + ".png", data, grayWidth, grayHeight, System.Windows.Media.PixelFormats.Gray16);
							}

							temp = bson["BodyImage"];

							if (temp != BsonNull.Value)
							{
								data = temp.AsByteArray;
								data = Decompress.DecompressImage(data, ref grayWidth, ref grayHeight, ColorTypes.GrayRange);
								data = Transform.FlipLR(data, grayWidth, grayHeight, ColorTypes.GrayRange);

								// Body index images follow the JPEG or PNG choice at Gray8.
								if (useJPEG == false)
								{
									DataIO.SavePng(tbxDirectory.Text + "Kinect " + sensorName + " Body" + Path.DirectorySeparatorChar + docsCounter.ToString() + ". " + fileName + ".png", data, grayWidth, grayHeight, System.Windows.Media.PixelFormats.Gray8);
								}
								else
								{
									DataIO.SaveJpeg(tbxDirectory.Text + "Kinect " + sensorName + " Body" + Path.DirectorySeparatorChar + docsCounter.ToString() + ". " + fileName + ".jpg", data, grayWidth, grayHeight, System.Windows.Media.PixelFormats.Gray8, 100);
								}
							}
						}
					}



					// Save text data.

					if (exportText == true)
					{
						fileOut.WriteData(docsCounter.ToString() + " ");
						// Text export runs after the video and image steps, so changing the
						// document here cannot affect them: _id becomes the shifted time, image
						// blobs become null, and sizes become the decompressed ones.
						bson["_id"] = bson["_id"].ToUniversalTime().AddHours(delta);

						if (SelectedSensor == SensorType.Kinect)
						{
							bson["ColorImage"] = BsonNull.Value;
							bson["DepthImage"] = BsonNull.Value;
							bson["InfraImage"] = BsonNull.Value;
							bson["BodyImage"] = BsonNull.Value;
							bson["WidthColor"] = colorWidth;
							bson["HeightColor"] = colorHeight;
							bson["WidthGray"] = grayWidth;
							bson["HeightGray"] = grayHeight;
						}

						fileOut.WriteData(bson.ToJson());
						fileOut.WriteNewLine();
					}



					// Display status.

					if (docsCounter % displayFrequency == 0)
					{
						sw.Stop();

						// The first block fills all maxTimes slots with its time so an average
						// exists at once; each later block replaces the oldest entry.
						if (holdTimes.Count == 0)
						{
							for (int i = 0; i < maxTimes; i++)
							{
								holdTimes.Enqueue(sw.ElapsedMilliseconds);
							}
						}
						else
						{
							holdTimes.Dequeue();
							holdTimes.Enqueue(sw.ElapsedMilliseconds);
						}

						// Example: with an average of 4000 ms per block and 1000 documents left,
						// 1000 * 4000 / 200 = 20000 ms, shown as 00:00:20.
						long remainingTime = (long)((pbar.Maximum - pbar.Value) * holdTimes.Average());
						remainingTime /= displayFrequency;

						SetStatusMessage("Exporting data... Time remaining: " + FormatTime(remainingTime));

						// The bar moves only at these updates, and its value is read before being
						// set, so each estimate uses the position from the previous update.
						pbar.Value = docsCounter;
						sw.Restart();
					}



					// Get the next BSON document for export.

					docsCounter++;

					// Each next document is read with the same sensor-ID choice as the first.
					if (comboSensorID.SelectedIndex > -1)
					{
						string sensorID = comboSensorID.SelectedValue.ToString();

						bson = await reader.ReadDocument(sensorID);
					}
					else
					{
						bson = await reader.ReadDocument();
					}

					// A null document ends the loop after this warning, and the export then
					// finishes as usual.
					if (bson == null)
					{
						MessageBox.Show("Could not retrieve any more documents from the database.", "Export", MessageBoxButton.OK, MessageBoxImage.Warning);
					}
				}

				if (SelectedSensor == SensorType.Kinect && frameIDs.Count > 0)
				{
					// The frame list is written only when colour video frames were written.
					File.WriteAllLines(tbxDirectory.Text + "Kinect " + sensorName + " FrameIDs.txt", frameIDs.ToArray());
				}
			}
			catch (Exception err)
			{
				MessageBox.Show("An error occurred while exporting data. Check the ExportErrors.txt for more details.", "Export", MessageBoxButton.OK, MessageBoxImage.Error);
				errorLog.Add(err);
			}
			finally
			{
				// Clean streams, after an error too.

				if (fileOut != null)
				{
					fileOut.Close();
				}

				// Every writer opened is closed here, also when the try block returned early.
				foreach (string key in vidOut.Keys)
				{
					vidOut[key].Close();
				}
			}

			// The bar jumps to full and straight back to zero, since nothing is awaited between
			// these lines.
			pbar.Value = pbar.Maximum;

			SetStatusMessage("Exporting done. Re-filtering documents.");

			pbar.Value = 0;

			SetStatusMessage("Ready.");
			this.IsEnabled = true;

			// Re-running the filter refreshes document counts and sensor IDs. It is not awaited, so
			// it runs last: it disables the window itself and re-enables it once its own work ends.
			btnFilter_Click(new object(), new RoutedEventArgs());
		}
	}
}
