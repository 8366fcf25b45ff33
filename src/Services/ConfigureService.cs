/*
 * Records a device's configuration or calibration as it arrives line by line, and turns a
 * configuration into a text file, a PDF report and a DC file that can also be stored in a cloud
 * account. For a configuration, ConfigStart opens three writers under the FileLocation path,
 * ConfigHeader takes labelled header lines, and ConfigData and ConfigWriteData append rows.
 * ConfigEnd then closes the writers, builds the PDF from the intermediate pdfinput.txt, adds a
 * record to a local database file, uploads to the cloud when licensed and connected, and opens the
 * PDF. All state lives in static fields, so the calls must come in that order and only one save
 * can run at a time. CalStart and CalHeader write a separate calibration text file through the
 * same shared writer and fields, and the nested classes mirror JSON sent to or returned by the
 * cloud calls and the local database.
 */
using System;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;

using Xamarin.Forms;
using Acr.UserDialogs;
using Acr.Settings;
using Acr.IO;

using Xfinium.Pdf;
using Xfinium.Pdf.Graphics;

using DaltaNor.DependencyObjects;
using DaltaNor.TextResources;
using DaltaNor.Localize;

namespace DaltaNor.Services 
{
    public class ConfigureService
    {
        /// <summary>
        /// Writer for the intermediate pdfinput.txt, which keeps the raw L&gt;, V&gt; and U&gt; row
        /// markers; CreatePDF reads that file back line by line and deletes it once the PDF is
        /// saved.
        /// </summary>
        private static StreamWriter dbFileStreamPdf;
		/// <summary>
		/// Shared by the configuration and calibration paths; ConfigEnd disposes it and sets it to
		/// null, so ConfigStart or CalStart must open it again before any further writes.
		/// </summary>
		public static StreamWriter dbFileStream;			//  File for saving text file
        /// <summary>
        /// Receives the DD value, the device ID and the tag first, then every line passed to
        /// ConfigWriteData.
        /// </summary>
        private static StreamWriter dbFileStreamDC;   		//  File for saving DC (Document Communicator) file
        private static IDirectory _currentDir;
        private static string _tag;
        private static string _deviceID;
        private static string _longTag;
        /// <summary>
        /// Full path without extension, made of the storage root plus the location setting; the
        /// .txt, .pdf, .dc and pdfinput.txt names are all built by appending to it.
        /// </summary>
        private static string _fileName;
        /// <summary>
        /// Location setting without the storage root; ConfigEnd drops its first 11 characters to
        /// name the cloud uploads.
        /// </summary>
        private static string _shortFileName;
        private static string _notes;
        private static string _model;
        private static string _date;
		/// <summary>
		/// DD value passed to ConfigStart, held until the Device ID header line writes it into the
		/// DC file and the text outputs.
		/// </summary>
		private static string _dd;
        /// <summary>
        /// Folder of the local database file, relative to the storage root; it is set in ConfigEnd
        /// before it is used.
        /// </summary>
        private static string databasePath;

		/// <summary>
		/// Opens the three output writers for a new configuration and writes the title and File
		/// lines to the text file and the PDF input. The incoming str value is not used; it is
		/// overwritten by the formatted File line.
		/// </summary>
		public static void ConfigStart(string str, string dd)
		{
            string filename = string.Empty;
            string shortfilename = string.Empty;
			IFileServices fileService = DependencyService.Get<IFileServices>();
			string FilePath = fileService.ExternalStoragePath;

			// FileLocation is relative to the external storage root; both the full and the
			// relative form are kept, because the cloud upload names use the relative one.
			if (Settings.Current.Contains("FileLocation")) {
				filename = FilePath + Settings.Current.Get<string> ("FileLocation");
				shortfilename = Settings.Current.Get<string> ("FileLocation");
			}
            _fileName = filename;
            _shortFileName = shortfilename;

			// Creates the target folder if needed so the three files can be created in it.
			string folderName = System.IO.Path.GetDirectoryName(filename);
			_currentDir = FileSystem.Current.GetDirectory(folderName);
			if (!_currentDir.Exists)  _currentDir.Create();

            // Create files for form recreation and as communicator file
            dbFileStreamPdf = new StreamWriter (FileSystem.Current.AppData.CreateFile(filename + "pdfinput.txt").OpenWrite (), Encoding.UTF8);  

            // The text file gets the same header lines as the PDF input, but its rows have their
            // markers stripped by ConfigData.
            dbFileStream = new StreamWriter (FileSystem.Current.AppData.CreateFile(filename + ".txt").OpenWrite (), Encoding.UTF8);   

            dbFileStreamDC = new StreamWriter (FileSystem.Current.AppData.CreateFile(filename + ".dc").OpenWrite (), Encoding.UTF8);  

            // CreatePDF reads this first line back as the centred report title, so it must be the
            // first line written.
            dbFileStream.WriteLine (TextResource.ConfigHeader_TitleID);
            dbFileStreamPdf.WriteLine (TextResource.ConfigHeader_TitleID);
            // The File line is the first of the ten lines CreatePDF prints under the title.
            str = string.Format (TextResource.ConfigHeader_FileID, filename);
            dbFileStream.WriteLine (str);
            dbFileStreamPdf.WriteLine (str);
			// Save DD
			_dd = dd;
		}

        /// <summary>
        /// Handles one labelled header line, recognised by its prefix; lines with any other prefix
        /// are ignored. Each value is taken by cutting the prefix plus one more character, so "Tag:
        /// FT-101" gives "FT-101", while a bare "Tag:" is too short and Substring throws. The
        /// Device ID line must come last: it writes the DC file's first three lines using the tag
        /// already stored, then adds the DD, date, time, tech and notes lines. Together that makes
        /// the title plus exactly ten lines that CreatePDF expects.
        /// </summary>
        public static void ConfigHeader(string str)
        {
            if (str.StartsWith ("Tag:")) {
                _tag = str.Substring(5);
                str = string.Format (TextResource.ConfigHeader_TagID, _tag);
                dbFileStream.WriteLine (str);
                dbFileStreamPdf.WriteLine (str);
            } else if (str.StartsWith ("LongTag/Msg:")) {
                _longTag = str.Substring(13);
                // Pads to at least 32 characters, so "Pump 4" becomes "Pump 4" followed by 26
                // spaces; the padded value is also what ConfigEnd stores in the local database and
                // sends to the cloud.
                _longTag = _longTag.PadRight (32);
                str = string.Format (TextResource.ConfigHeader_LongTagMsgID, _longTag);
                dbFileStream.WriteLine (str);
                dbFileStreamPdf.WriteLine (str);
            } else if (str.StartsWith ("Model:")) {
                _model = str.Substring(7);
                str = string.Format (TextResource.ConfigHeader_ModelID, _model);
                dbFileStream.WriteLine (str);
                dbFileStreamPdf.WriteLine (str);
            } else if (str.StartsWith ("Device ID:")) {
				string tech = string.Empty;
				string notes = string.Empty;
				// Tech and Notes settings are optional; a missing one prints as an empty value.
				if (Settings.Current.Contains ("Tech"))
					tech = Settings.Current.Get<string>("Tech");
				if (Settings.Current.Contains ("Notes"))
					notes = Settings.Current.Get<string>("Notes");

                _notes = notes;
                _deviceID = str.Substring(11);

                // Send file for forms
                dbFileStreamDC.WriteLine (_dd);
                // The DC file starts with DD, device ID and tag in that order; the tag is whatever
                // an earlier Tag line stored in _tag.
                dbFileStreamDC.WriteLine (_deviceID);
                dbFileStreamDC.WriteLine (_tag);
                // Flushed at once; the remaining DC lines come later through ConfigWriteData.
                dbFileStreamDC.Flush();

                str = string.Format (TextResource.ConfigHeader_DeviceIDID, _deviceID);
                dbFileStream.WriteLine (str);
                dbFileStreamPdf.WriteLine (str);

				str = string.Format (TextResource.ConfigHeader_DDID, _dd);
				dbFileStream.WriteLine (str);
				dbFileStreamPdf.WriteLine (str);

                DateTime now = DateTime.Now;
                // Date as year-month-day, with the year padded to four digits and month and day to
                // two; the same string is kept in _date for the database record and the cloud
                // upload.
                string date = string.Format ("{0:0000}-{1:00}-{2:00}", now.Year, now.Month, now.Day);
                str = string.Format (TextResource.ConfigHeader_DateID, date);
                _date = string.Format ("{0:0000}-{1:00}-{2:00}", now.Year, now.Month, now.Day);
                dbFileStream.WriteLine (str);
                dbFileStreamPdf.WriteLine (str);
                string time;
                // If time is greater than 12, subtract 12 and display as pm time. 
                if ((now.Hour > 11 && now.Hour < 24))
                    time = string.Format ("{0:00}:{1:00}:{2:00} PM", now.Hour > 12 ? now.Hour - 12 : now.Hour, now.Minute, now.Second);
                else
                    time = string.Format ("{0:00}:{1:00}:{2:00} AM", now.Hour, now.Minute, now.Second);

                // The time comes from the branch above in 12-hour form: hour 15 gives 03 PM, hour
                // 12 stays 12 PM, and hours below 12 keep their value with AM.
                str = string.Format (TextResource.ConfigHeader_TimeID, time);
                dbFileStream.WriteLine (str);
                dbFileStreamPdf.WriteLine (str);

				str = string.Format (TextResource.ConfigHeader_TechID, tech);
				dbFileStream.WriteLine (str);
				dbFileStreamPdf.WriteLine (str);
				str = string.Format (TextResource.ConfigHeader_NotesID, notes);
				dbFileStream.WriteLine (str);
				dbFileStreamPdf.WriteLine (str);
                // Both writers are flushed so the header reaches disk, even though they stay open
                // until ConfigEnd.
                dbFileStream.Flush();
                dbFileStreamPdf.Flush();

                // flush files
			}
        }

        // Saves values one line at a time.  Strips out 'OID'
		public static void ConfigData(string str)
		{
            // Resave first line
            if (str == "L>Variable,V>Value,U>Units")
                str = TextResource.ConfigHeader_ColumnID;
            // The text file gets the row with its markers removed, so "L>Span,V>100,U>kPa" becomes
            // "Span,100,kPa"; the column title line has already been swapped for the localized
            // resource above.
            dbFileStream.WriteLine (str.Replace ("L>", "").Replace (",V>", ",").Replace (",U>", ","));
            dbFileStream.Flush();
            // The PDF input keeps the markers, because CreatePDF splits each row on ",V>" and
            // ",U>"; a row lacking either marker makes the Substring calls in CreatePDF throw.
            dbFileStreamPdf.WriteLine (str);
            dbFileStreamPdf.Flush();
            // output to file
        }

        // Some configuration values in DC file
        public static void ConfigWriteData(string str)
        {
            // Only L> and ,V> are removed here, so "L>Range,V>0" is written as "Range,0" and any
            // U> marker stays in the line.
            dbFileStreamDC.WriteLine (str.Replace ("L>", "").Replace (",V>", ","));
            dbFileStreamDC.Flush();
        }

        /// <summary>
        /// Finishes a configuration save. Its str is written as the last line of the PDF input and
        /// has to be "xxxxx", the marker that ends CreatePDF's row loop. Being async void, it hands
        /// control back to its caller at the first await, and the caller cannot catch its
        /// exceptions. It closes all writers, builds the PDF, picks local and cloud storage from
        /// the CopyLocal and Cloud settings plus the login and license checks, and opens the PDF.
        /// </summary>
        public static async void ConfigEnd(string str)
        {
            dbFileStreamPdf.WriteLine (str);

			dbFileStreamPdf.Flush();
            // Moved for Windows file share violation error
            dbFileStream.Dispose();
            // All three writers are closed before CreatePDF runs so that pdfinput.txt can be
            // reopened for reading; the nulls mark them as closed.
            dbFileStream = null;

            dbFileStreamPdf.Dispose();
            dbFileStreamPdf = null;

            dbFileStreamDC.Dispose();
            dbFileStreamDC = null;
            // flush files
            byte copyLocal = 0;
            bool cloudError = false;
            // CreatePDF reads and then deletes pdfinput.txt and writes the .pdf next to the other
            // outputs.
            CreatePDF ();
            var native = DependencyService.Get<INativeServices>();

            // Get file writing methods
            IFileServices fileService = DependencyService.Get<IFileServices>();
            string FilePath = fileService.ExternalStoragePath;
            string tempFileName = string.Empty;
            // The PDF path is rebuilt from the setting, not from _fileName; both give the same
            // path as long as FileLocation has not changed since ConfigStart.
            if (Settings.Current.Contains ("FileLocation"))
                tempFileName = FilePath + Settings.Current.Get<string> ("FileLocation");
            // Launch pdf just created here
            var CreatedFileName = tempFileName + ".pdf";

            // Without a CopyLocal setting a local database record is kept (value 1).
            if (Settings.Current.Contains ("CopyLocal"))
                copyLocal = Settings.Current.Get<byte> ("CopyLocal");
            else
                copyLocal = 1;

            bool connected = native.GetIsConnected ();

            byte cloud;
            // Any nonzero Cloud value counts as holding a cloud license.
            if (Settings.Current.Contains ("Cloud"))
                cloud = Settings.Current.Get<byte> ("Cloud");
            else
                cloud = 0;

            bool cloudLicense;
            if (cloud == 0)
                cloudLicense = false;
            else
                cloudLicense = true;
            
            // Security credentials to save configuration to cloud
            string User = string.Empty;
            string Pw = string.Empty;
            string LicenseID = string.Empty;
            string LicensePW = string.Empty;

            if (Settings.Current.Contains ("UserEmail"))
                User = Settings.Current.Get<string> ("UserEmail");
            if (Settings.Current.Contains ("UserPassword"))
                Pw = Settings.Current.Get<string> ("UserPassword");

            if (Settings.Current.Contains ("LicenseID"))
                LicenseID = Settings.Current.Get<string> ("LicenseID");
            if (Settings.Current.Contains ("Password"))
                LicensePW = Settings.Current.Get<string> ("Password");

            User = User.Trim();
            Pw = Pw.Trim();

            // With no user email no cloud login can be tried, so the save goes on as if offline.
            if (User == String.Empty)
                connected = false;

            // Check for login credentials that match email
            if (connected && cloudLicense) {
                // A result of "0" is handled as a failed call; otherwise the text is JSON whose
                // errors array is empty on success.
                string result = await Task.Run(() => native.GetUserAsync (User, Pw, ""));
                if (!result.Contains ("errors\":[]")) {
                    connected = false;
                    // Strip down the output
                    if (result != "0") {
                        int indexStart = result.IndexOf ("errors\":[");
                        int indexEnd = indexStart < 0 ? -1 : result.IndexOf ("],", indexStart+9);
                        // Extracts the first error text. For errors":["Bad login"], indexStart
                        // points at errors and indexEnd at the "]," after it, and the substring
                        // starts 10 characters in, past the opening quote, and stops before the
                        // closing quote, giving Bad login. If the marker or the closing "]," is
                        // missing, indexEnd is below indexStart + 11 and the whole result is
                        // shown.
                        string substring = indexEnd < indexStart + 11 ? result : result.Substring (indexStart + 10, indexEnd - indexStart - 11);
                        UserDialogs.Instance.Alert (substring, TextResource.Configuration_ErrorTitleID);
                    } else {
                        UserDialogs.Instance.Alert ("User Cloud Login Failed", TextResource.Configuration_ErrorTitleID);
                    }
                } else {

                    var userData = JsonConvert.DeserializeObject<UserData>(result);

                    // The license is checked only when the email returned for the user matches the
                    // one entered; otherwise connected keeps its current value.
                    if (userData.DataData.Email == User) {
                        // Check license is still active
                        string resultLicense = await Task.Run(() => native.CheckCloudLicenseAsync (User, Pw, LicenseID, LicensePW));

                        if (!resultLicense.Contains ("errors\":[]")) {
                            connected = false;
                            // Show error mesg
                            int indexStart = resultLicense.IndexOf ("errors\":[");
                            // Same extraction as for the login error, showing the first error text
                            // of the license response.
                            int indexEnd = resultLicense.IndexOf ("],", indexStart+9);
                            string substring = resultLicense.Substring (indexStart + 10, indexEnd - indexStart - 11);
                            UserDialogs.Instance.Alert (substring, "User Management");
                        } else {
                            var licenseData = JsonConvert.DeserializeObject<LicenseData>(resultLicense);
                            // Only the exact status "Active" lets the cloud save go ahead.
                            if (licenseData.DataData3.Cloud == "Active")
                                connected = true;
                            else
                                connected = false;
                        }
                        if (!connected) {
                            string s = "Subscription Error, only showing configs for this user";
                            UserDialogs.Instance.Alert (s, TextResource.Configuration_ErrorTitleID);
                        }
                    }
                }
            }

            // A cloud license without a usable connection falls back to a local save by forcing
            // copyLocal to 1.
            if (cloudLicense && !connected) {
                UserDialogs.Instance.Alert ("Cloud not available, local save only", TextResource.Configuration_ErrorTitleID);
                copyLocal = 1;
            }

            databasePath = "/ZenroTra/";
            // A local record is written when a local copy is wanted or there is no cloud license;
            // with a license and a connection, CopyLocal 0 skips it.
            if (copyLocal != 0 || !cloudLicense) {
                _currentDir = FileSystem.Current.GetDirectory(FilePath + databasePath);
                if (!_currentDir.Exists)  _currentDir.Create();
                bool commaSeparated = false;
                StreamWriter dbFile;
                IFile file = FileSystem.Current.GetFile(FilePath + databasePath + "ConfigurationData.txt");
                if (file.Exists) {
                    // The existing file is read once to detect its format: a first character other
                    // than "{" marks a comma-separated file, which then keeps receiving plain
                    // lines, while an empty file is treated as JSON.
                    StreamReader sr = new StreamReader (FileSystem.Current.AppData.GetFile(FilePath + databasePath + "ConfigurationData.txt").OpenRead ());
                    string txt = sr.ReadToEnd();
                    if (txt != "") {
                        if (txt.Substring (0, 1) != "{")
                            commaSeparated = true;
                    }
                    sr.Dispose();
                    // No BOM...
                    UTF8Encoding encoding = new UTF8Encoding (false);

                    // An encoding without a preamble is used because this writer is moved to the
                    // end of existing data, where a byte-order mark would land in the middle of
                    // the file.
                    dbFile = new StreamWriter (FileSystem.Current.AppData.GetFile(FilePath + databasePath + "ConfigurationData.txt").OpenWrite(), encoding);
                } else
                    dbFile = new StreamWriter(FileSystem.Current.AppData.GetFile(FilePath + databasePath + "ConfigurationData.txt").OpenWrite(), Encoding.UTF8);
                // Every record is appended after the existing content.
                dbFile.BaseStream.Seek(0, SeekOrigin.End);
                // The ConfigDBData property names become the JSON keys: tag, model, date, longtag,
                // filename and notes.
                ConfigDBData configData = new ConfigDBData () { tag = _tag, model = _model, date = _date, longtag = _longTag, 
                    filename = _fileName, notes = _notes };
                // Comma-separated form of the same six values; values containing commas are
                // written as they are.
                str = _tag + "," + _model + "," + _date + "," + _longTag + "," + _fileName + "," + _notes;
                if (commaSeparated)
                    dbFile.WriteLine (str);
                else {
                    string convJson = JsonConvert.SerializeObject (configData);
                    // Records after the first get a leading comma, so the file reads as a
                    // comma-separated list of JSON objects; a stream of four bytes or less, such
                    // as a new file or one holding only a byte-order mark, counts as empty.
                    if (dbFile.BaseStream.Position > 4)
                        convJson = convJson.Insert (0,",");
                    dbFile.WriteLine (convJson);
                }
                dbFile.Dispose ();
            }

            if (cloudLicense && connected) {
                // Drops the first 11 characters of the relative location to form the upload name;
                // a location shorter than 11 characters makes Substring throw.
                string NameOnly = _shortFileName.Substring (11);
                string ConfigID = string.Empty;
                string result = string.Empty;

                // Call API to add config
                result = await Task.Run(() => native.AddConfigurationAsync(User, Pw, _tag, _model, _longTag, NameOnly, _notes, _date));

                // A "0" result means the add call failed; a non-empty errors array is reported the
                // same way, and both set cloudError, which skips every upload.
                if (result == "0") {
                    UserDialogs.Instance.HideLoading ();
                    UserDialogs.Instance.Alert ("Error logging in to Cloud", TextResource.ConfigListPage_ConfigErrorID);
                    cloudError = true;
                } else if (!result.Contains ("errors\":[]")) {
                    UserDialogs.Instance.HideLoading ();
                    // There was an error, output it and bail on saving, everything is invalid
                    int indexStart = result.IndexOf ("errors\":[");
                    int indexEnd = indexStart < 0 ? -1 : result.IndexOf ("],", indexStart+9);
                    string substring = indexEnd < indexStart + 11 ? result : result.Substring (indexStart + 10, indexEnd - indexStart - 11);
                    UserDialogs.Instance.Alert (substring, TextResource.ConfigListPage_ConfigErrorID);
                    cloudError = true;
                }

                if (!cloudError) {
                    var addData = JsonConvert.DeserializeObject<AddNew>(result);
                    // The ConfigId in the returned data links the uploaded files to this cloud
                    // record.
                    ConfigID = addData.DataData.ConfigId.ToString();

                    if (ConfigID == "") {
                        // Error
                        UserDialogs.Instance.Alert (TextResource.Configuration_RecordErrorID, TextResource.Configuration_ErrorTitleID);
                    } else {
                        // Upload txt file
                        string caption;
                        // Files are uploaded in the order txt, pdf, dc, each only after the
                        // previous one succeeded; the first failure shows its message and sets
                        // cloudError.
                        bool successtxt = await Task.Run(() => native.SendConfigurationFileAsync(User, Pw, _fileName + ".txt", 
                            NameOnly + ".txt", ConfigID));
                        if (!successtxt) {
                            caption = TextResource.Configuration_ErrorFileTxtID;
                            UserDialogs.Instance.Alert (caption, TextResource.Configuration_ErrorTitleID);
                            cloudError = true;
                        } else {
                            // Upload pdf file
                            bool successpdf = await Task.Run(() => native.SendConfigurationFileAsync(User, Pw, _fileName + ".pdf", 
                                NameOnly + ".pdf", ConfigID));
                            if (!successpdf) {
                                // Tell user we couldn't save file
                                caption = TextResource.Configuration_ErrorFilePdfID;
                                UserDialogs.Instance.Alert (caption, TextResource.Configuration_ErrorTitleID);
                                cloudError = true;
                            } else {
                                // Upload dc file
                                bool successdc = await Task.Run(() => native.SendConfigurationFileAsync(User, Pw, _fileName + ".dc", 
                                    NameOnly + ".dc", ConfigID));
                                if (!successdc) {
                                    caption = TextResource.Configuration_ErrorFileDcID;
                                    UserDialogs.Instance.Alert (caption, TextResource.Configuration_ErrorTitleID);
                                    cloudError = true;
                                }
                            }
                        }
                    }
                }
            }

            // Hides any loading indicator, also when no cloud step ran.
            UserDialogs.Instance.HideLoading ();

			// Launch file and return
			// delete local txt and pdf files

            if (cloudLicense && connected && copyLocal == 0 && !cloudError) {
                // launch the document..  just copy to temp in database location and open the file
                // part of issue:  Documents can't be written to and forward just needs to open a temporary file
                // So just copy to a temp file and make things right

                // Take output pdf version and copy to databasepath
                string tempFileName2 = FilePath + databasePath + "DeviceConfig.pdf";
                // The PDF is copied to DeviceConfig.pdf in the database folder and that copy is
                // opened, because the original .pdf is deleted at the end of this method under the
                // same condition.
                IFile fileConfig = FileSystem.Current.Public.GetFile (CreatedFileName);
                IFile fileConfig2 = FileSystem.Current.Public.GetFile (tempFileName2);
                // Any earlier DeviceConfig.pdf is removed first so the copy can be written.
                fileConfig2.DeleteIfExists ();
                fileConfig.CopyTo (tempFileName2);
                Device.BeginInvokeOnMainThread (() => native.LaunchPDFViewer( tempFileName2 ));

                fileConfig = null;
                fileConfig2 = null;
            } else {
                // In every other case the generated PDF is opened where it was written, and it
                // stays on disk.
                Device.BeginInvokeOnMainThread(() => native.LaunchPDFViewer( CreatedFileName ));
            }

            // show success if it reaches here and then return
            UserDialogs.Instance.Alert (TextResource.Configuration_SaveCompID, TextResource.Menu_DocumentDeviceID);

            // Local txt, pdf and dc files are removed only when they went to the cloud, no local
            // copy is wanted and the cloud save had no error.
            if (cloudLicense && connected && copyLocal == 0 && !cloudError) {
                // Deletes the three local outputs; pdfinput.txt is already gone, removed by
                // CreatePDF.
                IFile fileDel = FileSystem.Current.Public.GetFile (ConfigureService._fileName + ".txt");
                if (fileDel.Exists)
                    fileDel.Delete();
                fileDel = FileSystem.Current.Public.GetFile (ConfigureService._fileName + ".pdf");
                if (fileDel.Exists)
                    fileDel.Delete();
                fileDel = FileSystem.Current.Public.GetFile (ConfigureService._fileName + ".dc");
                if (fileDel.Exists)
                    fileDel.Delete();
                fileDel = null;
            }

            return;
        }

        /// <summary>
        /// Closes the loading indicator and shows a fixed error alert; it leaves the open writers
        /// and any partly written files as they are.
        /// </summary>
        public static void ConfigError()
		{
            UserDialogs.Instance.HideLoading ();
			UserDialogs.Instance.Alert ("Error saving device configuration", TextResource.Menu_DocumentDeviceID);
		}

        // Generates pdf, saved as filename + ".pdf"
        public static void CreatePDF()
		{
			// Report language from DDLanguage; lang stays 0 when the setting is absent, and it
			// picks the data row font in the switch below.
			byte lang;
            string header = string.Empty;
            string footer = string.Empty;
            string FilePath;

			if (Settings.Current.Contains ("Header"))
				header = Settings.Current.Get<string>("Header");
			if (Settings.Current.Contains ("Footer"))
				footer = Settings.Current.Get<string>("Footer");
            // Get SD card file location
			string fileNamePdf = string.Empty;
			IFileServices fileService = DependencyService.Get<IFileServices>();
			FilePath = fileService.ExternalStoragePath;
			if (Settings.Current.Contains ("FileLocation"))
                fileNamePdf = FilePath + Settings.Current.Get<string> ("FileLocation");

			lang = 0;
			if (Settings.Current.Contains ("DDLanguage"))
				lang = Settings.Current.Get<byte> ("DDLanguage");
            // Need custom font for Chinese and Russian: Roboto light for Russian
            // generate a pdf version for reports, given input data
            double curHeight = 13.0;
            // Row counter for page breaks: it starts at 13 and a break happens when it reaches 53,
            // so page one holds 40 data rows and, after each reset to 2, later pages hold 51. Rows
            // are 13 units apart: on page one they run from 237 to 744, and on later pages from 96
            // to 746 with the footer at 772.
            int locVariable = 13;
            int page = 1;
            const int maxlocVariable = 52;
            // The footer of the last page is drawn at ftHeight: on a one-page report where a full
            // page one puts it (40th row at 744, plus two lines), after a page break the footer
            // height used on the previous page.
            double ftHeight = 770.0;

            // Reads the intermediate file in its fixed order: title, ten header lines, the column
            // title line, data rows and the "xxxxx" end marker.
            var reader = new StreamReader(FileSystem.Current.AppData.GetFile(fileNamePdf + "pdfinput.txt").OpenRead());
            // Create the document, add a page and content
            PdfFixedDocument document = new PdfFixedDocument();
            PdfPage pdfPage = document.Pages.Add();

            // set defaults.. reset based on language
            PdfStandardFont font1 = new PdfStandardFont(PdfStandardFontFace.Helvetica, 12);
            PdfStandardFont font2 = new PdfStandardFont(PdfStandardFontFace.HelveticaBold, 12);
            PdfStandardFont font3 = new PdfStandardFont(PdfStandardFontFace.HelveticaOblique, 12);

            PdfStandardFont font5 = new PdfStandardFont(PdfStandardFontFace.TimesRoman, 12);
            PdfStandardFont font6 = new PdfStandardFont(PdfStandardFontFace.TimesBold, 12);
            PdfStandardFont font7 = new PdfStandardFont(PdfStandardFontFace.TimesItalic, 12);

            PdfBrush brush = new PdfBrush();
            // Thin black pen for the rule under the title and the short underlines under the
            // column titles.
            PdfPen pen           = new PdfPen(PdfRgbColor.Black, 0.5);
            PdfStringAppearanceOptions appearanceOptions = new PdfStringAppearanceOptions();
            appearanceOptions.Brush = brush;

            PdfStringLayoutOptions layoutOptions = new PdfStringLayoutOptions();
            layoutOptions.VerticalAlign = PdfStringVerticalAlign.Top; // or Bottom
            layoutOptions.HorizontalAlign = PdfStringHorizontalAlign.Center;

            // X 305 with centred alignment centres the header text and the title on that x
            // position.
            layoutOptions.X = 305;
            layoutOptions.Y = curHeight;

            // Three font roles: footerfont draws the header text and the column titles, boldfont
            // the title and the header fields, and bodyfont the footer and page number; the
            // culture switch below sets them, while dataFont draws the data rows.
            PdfFont boldfont = font2; // font for translations of various languages handled later
            PdfFont bodyfont = font1;
            PdfFont footerfont = font3;

            // Font for data:  has to contain characters to maybe replace the standard fonts above:
            PdfFont dataFont;

            // Gets locale to determine PDF report characters sets for languages
            switch (lang) {
            // The DDLanguage setting picks only the data row font: the Latin-script languages use
            // Helvetica, Japanese Times Roman, Russian the embedded Roboto Light, and Simplified
            // Chinese the embedded Noto Sans CJK; any value not listed falls to Helvetica.
            case (byte)LanguageType.English:
            case (byte)LanguageType.French:
            case (byte)LanguageType.German:
            case (byte)LanguageType.Italian:
            case (byte)LanguageType.Spanish:
            case (byte)LanguageType.P_Portuguese:
                dataFont = font1;
                break;
            case (byte)LanguageType.Japanese:
                dataFont = font5;
                break;
            case (byte)LanguageType.Russian:
                Stream robotoStreamLite = GetEmbeddedResourceStream ("Roboto-Light.ttf");
                PdfUnicodeTrueTypeFont pdfTrueTypeFontLite = new PdfUnicodeTrueTypeFont (robotoStreamLite, 12.0, true);
                dataFont = pdfTrueTypeFontLite;
                break;
            case (byte)LanguageType.S_Chinese:
                Stream notoStream = GetEmbeddedResourceStream ("NotoSansCJKtc-Regular.ttf");
                PdfUnicodeTrueTypeFont pdfTrueTypeFontNoto = new PdfUnicodeTrueTypeFont (notoStream, 12.0, true);
                dataFont = pdfTrueTypeFontNoto;
                break;
            default:
                dataFont = font1;
                break;
            }

            // Look at locale

            CultureInfo culture = DependencyService.Get<ILocalize>().GetCurrentCultureInfo();
            // The device culture picks the title, header and footer fonts; for Japanese, Russian
            // and Chinese cultures it also replaces the data font when DDLanguage is FromDevice.
            switch (culture.TwoLetterISOLanguageName) {
                case "ja": 
                    // The Japanese culture uses Times faces: Roman for the title and fields, bold
                    // for the header text and column titles, and italic for the footer.
                    boldfont = font5;
                    footerfont = font6;
                    bodyfont = font7;
                    if (lang == (byte)LanguageType.FromDevice)
                        dataFont = font5;   // Japanese font
                    break;
                case "ru":
                    // Load a custom font file to handle Russian
                    Stream robotoStreamLite = GetEmbeddedResourceStream ("Roboto-Light.ttf");
                    PdfUnicodeTrueTypeFont pdfTrueTypeFontLite = new PdfUnicodeTrueTypeFont (robotoStreamLite, 12.0, true);
                    boldfont = pdfTrueTypeFontLite;
                    bodyfont = pdfTrueTypeFontLite;
                    footerfont = pdfTrueTypeFontLite;
                    if (lang == (byte)LanguageType.FromDevice)
                        dataFont = pdfTrueTypeFontLite;   // Russian font
                    break;
                case "zh": // Font for translations of various languages and data
                    Stream notoStream = GetEmbeddedResourceStream ("NotoSansCJKtc-Regular.ttf");
                    PdfUnicodeTrueTypeFont pdfTrueTypeFontNoto = new PdfUnicodeTrueTypeFont (notoStream, 12.0, true);
                    boldfont = pdfTrueTypeFontNoto;
                    bodyfont = pdfTrueTypeFontNoto;
                    footerfont = pdfTrueTypeFontNoto;
                    if (lang == (byte)LanguageType.FromDevice)
                        dataFont = pdfTrueTypeFontNoto;
                    break;
                default:
                    // Defaults
                    boldfont = font1;
                    footerfont = font2;
                    bodyfont = font3;
                    break;
                }

            appearanceOptions.Font = footerfont;
            pdfPage.Graphics.DrawString(header, appearanceOptions, layoutOptions);

            appearanceOptions.Font = boldfont;

            layoutOptions.HorizontalAlign = PdfStringHorizontalAlign.Center;
            layoutOptions.Y = curHeight + 25;

            // The title is kept in a variable because each continuation page repeats it.
            string titleLine = reader.ReadLine();

            pdfPage.Graphics.DrawString(titleLine, appearanceOptions, layoutOptions);
            layoutOptions.HorizontalAlign = PdfStringHorizontalAlign.Left;

            // Rule under the title at y 65 from x 25 to 590; the header fields start 13 units
            // below it, at 78.
            pdfPage.Graphics.DrawLine (pen, 25, 65, 590, 65);
            layoutOptions.X = 25;
            curHeight = curHeight + 65;
            layoutOptions.Y = curHeight;
            // Exactly ten header lines follow the title, each 13 units below the previous one,
            // from 78 to 195; they have to match the File through Notes lines written by
            // ConfigStart and ConfigHeader.
            string line = reader.ReadLine();
            pdfPage.Graphics.DrawString(line, appearanceOptions, layoutOptions);
            line = reader.ReadLine();
            curHeight = curHeight + 13;
            layoutOptions.Y = curHeight;
            pdfPage.Graphics.DrawString(line, appearanceOptions, layoutOptions);
            line = reader.ReadLine();
            curHeight = curHeight + 13;
            layoutOptions.Y = curHeight;
            pdfPage.Graphics.DrawString(line, appearanceOptions, layoutOptions);
            line = reader.ReadLine();
            curHeight = curHeight + 13;
            layoutOptions.Y = curHeight;
            pdfPage.Graphics.DrawString(line, appearanceOptions, layoutOptions);
            line = reader.ReadLine();
            curHeight = curHeight + 13;
            layoutOptions.Y = curHeight;
            pdfPage.Graphics.DrawString(line, appearanceOptions, layoutOptions);

            line = reader.ReadLine();
            curHeight = curHeight + 13;
            layoutOptions.Y = curHeight;
            pdfPage.Graphics.DrawString(line, appearanceOptions, layoutOptions);

            line = reader.ReadLine();
            curHeight = curHeight + 13;
            layoutOptions.Y = curHeight;
            pdfPage.Graphics.DrawString(line, appearanceOptions, layoutOptions);

            line = reader.ReadLine();
            curHeight = curHeight + 13;
            layoutOptions.Y = curHeight;
            pdfPage.Graphics.DrawString(line, appearanceOptions, layoutOptions);

            line = reader.ReadLine();
            curHeight = curHeight + 13;
            layoutOptions.Y = curHeight;
            pdfPage.Graphics.DrawString(line, appearanceOptions, layoutOptions);

            line = reader.ReadLine();
            curHeight = curHeight + 13;
            layoutOptions.Y = curHeight;
            pdfPage.Graphics.DrawString(line, appearanceOptions, layoutOptions);

            curHeight = curHeight + 13; // add a blank line
            appearanceOptions.Font = footerfont;

            line = reader.ReadLine();
            // The column title line is split at its first two commas, dropping two leading
            // characters from each part: "L>Variable,V>Value,U>Units" gives Variable, Value and
            // Units, since pos2 + 3 skips both the comma and U>.
            int pos = line.IndexOf (",");
            string firstPart = line.Substring (2, pos - 2);
            string nextPart = line.Substring (pos + 1);
            // Next is Value
            int pos2 = nextPart.IndexOf (",");
            string secondPart = nextPart.Substring (2, pos2 - 2);

            string thirdPart = nextPart.Substring (pos2 + 3);

            // Convert the header to string parts:
            curHeight = curHeight + 13;
            layoutOptions.X = 25;
            layoutOptions.Y = curHeight;
            pdfPage.Graphics.DrawString(firstPart, appearanceOptions, layoutOptions);
            // Three columns at x 25, 250 and 470 for label, value and units; the data rows use the
            // same positions.
            layoutOptions.X = 250;
            pdfPage.Graphics.DrawString(secondPart, appearanceOptions, layoutOptions);
            layoutOptions.X = 470;
            pdfPage.Graphics.DrawString(thirdPart, appearanceOptions, layoutOptions);
            // Need underline:
            curHeight = curHeight + 13;
            // Fixed-length underlines under the three column titles, whatever the width of the
            // titles.
            pdfPage.Graphics.DrawLine (pen, 25, curHeight, 73, curHeight);
            pdfPage.Graphics.DrawLine (pen, 250, curHeight, 284, curHeight);
            pdfPage.Graphics.DrawLine (pen, 470, curHeight, 500, curHeight);

            appearanceOptions.Font = dataFont;
            // Steps back 10 units so the first data row, after its own 13-unit step, lands at 237,
            // just below the underlines at 234.
            curHeight = curHeight - 10;

            // Now go through loop until 'xxxxx'
            while (true)
            {
                // Reads until the end marker; if the file ends without "xxxxx", ReadLine returns
                // null and the IndexOf call below throws.
                line = reader.ReadLine ();
                if (line == "xxxxx") {
                    // print footer and the end of the file
                    curHeight = ftHeight;
                    layoutOptions.Y = curHeight;
                    layoutOptions.X = 25;
                    appearanceOptions.Font = bodyfont;
                    pdfPage.Graphics.DrawString(footer, appearanceOptions, layoutOptions);
                    layoutOptions.X = 470;
                    // page number
                    pdfPage.Graphics.DrawString(string.Format (TextResource.Configure_PageID, page), appearanceOptions, layoutOptions);
                    break;
                }

                // Rows are split on ",V>" and ",U>" with an ordinal search, so labels may contain
                // plain commas: "L>Span,V>100,U>kPa" gives label Span, value 100 and units kPa.
                pos = line.IndexOf (",V>", StringComparison.Ordinal);
                string labelPart = line.Substring (2, pos - 2);
                nextPart = line.Substring (pos + 1);
                // Next is Value
                pos2 = nextPart.IndexOf (",U>", StringComparison.Ordinal);
                string valuePart = nextPart.Substring (2, pos2 - 2);
                string unitsPart = nextPart.Substring (pos2 + 3);

                // Convert string parts to columns:
                curHeight = curHeight + 13;
                layoutOptions.Y = curHeight;
                layoutOptions.X = 25;
                // Labels over 38 characters are cut to their first 38 followed by ».
                if (labelPart.Length > 38) {
                    // Need substring
                    string st = labelPart.Substring (0, 38);
                    pdfPage.Graphics.DrawString(st + "»", appearanceOptions, layoutOptions);
                } else 
                    pdfPage.Graphics.DrawString(labelPart, appearanceOptions, layoutOptions);
                layoutOptions.X = 250;
                // Values over 50 characters are cut to 50 followed by »; shorter values are
                // trimmed, cut ones are not.
                if (valuePart.Length > 50) {
                    // Need substring
                    string st = valuePart.Substring (0, 50);
                    pdfPage.Graphics.DrawString(st + "»", appearanceOptions, layoutOptions);
                } else
                    pdfPage.Graphics.DrawString(valuePart.Trim(), appearanceOptions, layoutOptions);

                layoutOptions.X = 470;
                // Units are drawn as they are, with no length limit or trimming.
                pdfPage.Graphics.DrawString(unitsPart, appearanceOptions, layoutOptions);

                locVariable++;

                // Page break after the row that takes the counter to 53: the footer and page
                // number go 26 units below that row, the page is closed, and the new page gets the
                // header, title, rule and column titles again.
                if (locVariable == maxlocVariable + 1) {
                    // Restarting at 2 gives 51 rows on each following page, which repeats only the
                    // title and the column titles.
                    locVariable = 2;
                    curHeight = curHeight + 13;
                    curHeight = curHeight + 13;
                    // Stores this footer height for the footer of the last page.
                    ftHeight = curHeight;
                    // print footer:
                    layoutOptions.Y = curHeight;
                    layoutOptions.X = 25;
                    appearanceOptions.Font = bodyfont;
                    pdfPage.Graphics.DrawString(footer, appearanceOptions, layoutOptions);
                    layoutOptions.X = 470;
                        // page number
                    pdfPage.Graphics.DrawString(string.Format (TextResource.Configure_PageID, page), appearanceOptions, layoutOptions);
                    page++;
                    // Closes the finished page's graphics before the next page is added.
                    pdfPage.Graphics.CompressAndClose();

                    pdfPage = document.Pages.Add();
                    curHeight = 13;

                    layoutOptions.HorizontalAlign = PdfStringHorizontalAlign.Center;

                    // Add the header, heading and the column titles to the top of the page
                    layoutOptions.X = 305;
                    layoutOptions.Y = curHeight;
                    appearanceOptions.Font = footerfont;
                    pdfPage.Graphics.DrawString(header, appearanceOptions, layoutOptions);
                    appearanceOptions.Font = boldfont;
                    layoutOptions.Y = curHeight + 25;
                    pdfPage.Graphics.DrawString(titleLine, appearanceOptions, layoutOptions);

                    pdfPage.Graphics.DrawLine (pen, 25, 65, 590, 65);
                    layoutOptions.HorizontalAlign = PdfStringHorizontalAlign.Left;
                    appearanceOptions.Font = footerfont;
                    curHeight = curHeight + 65;

                    layoutOptions.X = 25;
                    layoutOptions.Y = curHeight;
                    pdfPage.Graphics.DrawString(firstPart, appearanceOptions, layoutOptions);
                    layoutOptions.X = 250;
                    pdfPage.Graphics.DrawString(secondPart, appearanceOptions, layoutOptions);
                    layoutOptions.X = 470;
                    pdfPage.Graphics.DrawString(thirdPart, appearanceOptions, layoutOptions);
                    // Need underline:
                    curHeight = curHeight + 13;
                    pdfPage.Graphics.DrawLine (pen, 25, curHeight, 73, curHeight);
                    pdfPage.Graphics.DrawLine (pen, 250, curHeight, 284, curHeight);
                    pdfPage.Graphics.DrawLine (pen, 470, curHeight, 500, curHeight);

                    // On continuation pages the column titles sit at 78 and their underlines at
                    // 91; the first row lands at 96 after the loop's 13-unit step.
                    curHeight = 70;
                    curHeight = curHeight + 13;
                    appearanceOptions.Font = dataFont;
                }

            }

            // Closes the last page's graphics before the document is saved.
            pdfPage.Graphics.CompressAndClose();
            // Save pdf to path
            IFile flePdf;
            // Any earlier PDF at the target path is deleted and a new file created, so each run
            // replaces the previous report.
            flePdf = FileSystem.Current.Public.GetFile(fileNamePdf + ".pdf");
            if (flePdf.Exists)
                flePdf.Delete();
            Stream ostream = flePdf.Create ();
            
            document.Save (ostream);
            ostream.Flush ();
            ostream.Dispose ();

            // The reader is closed before pdfinput.txt is deleted, now that the PDF has been
            // saved.
            reader.Dispose();
            IFile fleTxt;
            fleTxt =  FileSystem.Current.Public.GetFile(fileNamePdf + "pdfinput.txt");
            if (fleTxt.Exists)
                fleTxt.Delete();
		}

        /// <summary>
        /// Returns the stream of the single embedded resource whose name ends with the given file
        /// name, ignoring case; Single throws when no name or more than one name matches.
        /// </summary>
        private static Stream GetEmbeddedResourceStream(string resourceFileName)
        {
            var assembly = typeof (ConfigureService).GetTypeInfo().Assembly;
            var x = assembly.GetManifestResourceNames().Where (y => y.EndsWith (resourceFileName, StringComparison.CurrentCultureIgnoreCase)).ToArray();
            return assembly.GetManifestResourceStream (x.Single());
        }

        // For Calibration Files:

        public static void CalStart(string str)
		{
			// Open output file for calibration
			// Save First two lines (header line id) 
            // Code duplicated above - intentional

            string filename = string.Empty;
            // Calibration files follow the CalFileLocation setting instead of FileLocation, and
            // they overwrite the shared _fileName and _shortFileName.
            string shortfilename = string.Empty;
			IFileServices fileService = DependencyService.Get<IFileServices>();
			string FilePath = fileService.ExternalStoragePath;

			if (Settings.Current.Contains ("CalFileLocation")) {
				filename = FilePath + Settings.Current.Get<string> ("CalFileLocation");
				shortfilename = Settings.Current.Get<string> ("CalFileLocation");
			}
            _fileName = filename;
            _shortFileName = shortfilename;

			string folderName = System.IO.Path.GetDirectoryName(filename);
			_currentDir = FileSystem.Current.GetDirectory(folderName);
			if (!_currentDir.Exists)  _currentDir.Create();

            // Only the text writer is opened here; the PDF and DC writers are not used on the
            // calibration path.
            dbFileStream = new StreamWriter (FileSystem.Current.AppData.CreateFile(filename + ".txt").OpenWrite (), Encoding.UTF8);
            // Fixed first line of every calibration file, written before the File line.
            dbFileStream.WriteLine ("Calibration Check File, Rev 1.0");
            str = string.Format (TextResource.ConfigHeader_FileID, filename);
            dbFileStream.WriteLine (str);
		}

        /// <summary>
        /// Calibration counterpart of ConfigHeader: same prefixes and cuts, text file only, and the
        /// long tag is not padded. The Device ID line writes date, time, tech and notes, then the
        /// URV, LRV, number-of-points and calibrator lines from settings, and flushes the writer.
        /// </summary>
        public static void CalHeader(string str)
        {
            if (str.StartsWith ("Tag:")) {
                _tag = str.Substring(5);
                str = string.Format (TextResource.ConfigHeader_TagID, _tag);
                dbFileStream.WriteLine (str);
            } else if (str.StartsWith ("LongTag/Msg:")) {
                _longTag = str.Substring(13);
                str = string.Format (TextResource.ConfigHeader_LongTagMsgID, _longTag);
                dbFileStream.WriteLine (str);
            } else if (str.StartsWith ("Model:")) {
                _model = str.Substring(7);
                str = string.Format (TextResource.ConfigHeader_ModelID, _model);
                dbFileStream.WriteLine (str);
            } else if (str.StartsWith ("Device ID:")) {
                // Save off tech and notes
                string tech = Settings.Current.Get<string>("Tech");
                string notes = Settings.Current.Get<string>("Notes");
                string pv = Settings.Current.Get<string>("PV");
                string urv = Settings.Current.Get<string>("URV");
                string lrv = Settings.Current.Get<string>("LRV");
                string numPoints = Settings.Current.Get<string>("NumPoints");
                // The CurrentCalibrator setting is what appears on the Calibrator line.
                string ratio = Settings.Current.Get<string>("CurrentCalibrator");

                _notes = notes;

                _deviceID = str.Substring(11);

                str = string.Format (TextResource.ConfigHeader_DeviceIDID, _deviceID);
                dbFileStream.WriteLine (str);

                // Date remains in same format
                DateTime now = DateTime.Now;
                string date = string.Format ("{0:0000}-{1:00}-{2:00}", now.Year, now.Month, now.Day);
                str = string.Format (TextResource.ConfigHeader_DateID, date);
                // Same year-month-day format as for configurations, kept in _date.
                _date = string.Format ("{0:0000}-{1:00}-{2:00}", now.Year, now.Month, now.Day);
                dbFileStream.WriteLine (str);

                string time;
                // If time is greater than 12, subtract 12 and display as pm time. 
                if ((now.Hour > 11 && now.Hour < 24))
                    time = string.Format ("{0:00}:{1:00}:{2:00} PM", now.Hour > 12 ? now.Hour - 12 : now.Hour, now.Minute, now.Second);
                else
                    time = string.Format ("{0:00}:{1:00}:{2:00} AM", now.Hour, now.Minute, now.Second);

                str = string.Format (TextResource.ConfigHeader_TimeID, time);
                dbFileStream.WriteLine (str);

                str = string.Format (TextResource.ConfigHeader_TechID, tech);
                dbFileStream.WriteLine (str);
                str = string.Format (TextResource.ConfigHeader_NotesID, notes);
                dbFileStream.WriteLine (str);
                // The calibration range lines use fixed English labels instead of text resources.
                str = "URV: " + urv;
                dbFileStream.WriteLine (str);
                str = "LRV: " + lrv;
                dbFileStream.WriteLine (str);
                str = "Number of Points: " + numPoints;
                dbFileStream.WriteLine (str);
                str = "Calibrator: " + ratio;
                dbFileStream.WriteLine (str);
                dbFileStream.Flush();

                // flush files
			}
        }

        /// <summary>
        /// Shape of the user lookup response; ConfigEnd reads only data.email from it, comparing it
        /// with the entered email.
        /// </summary>
        public class UserData
        {
            [JsonProperty("data")]
            public DataClass DataData { get; set; }

            [JsonProperty("request")]
            public List<object> Request { get; set; }

            [JsonProperty("errors")]
            public List<object> Errors { get; set; }

            [JsonProperty("messages")]
            public List<object> Messages { get; set; }
        }

        /// <summary>
        /// User record within cloud responses; LicenseData also parses its data into this class,
        /// and ConfigEnd reads the Cloud field, treating only "Active" as a valid subscription.
        /// </summary>
        public class DataClass
        {
            [JsonProperty("user_id")]
            public long UserId { get; set; }

            [JsonProperty("email")]
            public string Email { get; set; }

            [JsonProperty("license_id")]
            public long LicenseId { get; set; }

            [JsonProperty("group_id")]
            public long GroupId { get; set; }

            [JsonProperty("configurations_available")]
            public long ConfigurationsAvailable { get; set; }

            [JsonProperty("configurations_inuse")]
            public long ConfigurationsInuse { get; set; }

            [JsonProperty("trends_available")]
            public long TrendsAvailable { get; set; }

            [JsonProperty("trends_inuse")]
            public long TrendsInuse { get; set; }

            [JsonProperty("shared_from")]
            public List<object> SharedFrom { get; set; }

            [JsonProperty("shared_to")]
            public List<object> SharedTo { get; set; }

            [JsonProperty("cloud")]
            public string Cloud { get; set; }

            // 2016-05-26 00:00:00
            [JsonProperty("cloud_expiration")]
            public string CloudExpiration { get; set; }

            [JsonProperty("group_request")]
            public List<object> GroupRequest { get; set; }

            [JsonProperty("join_request")]
            public List<string> JoinRequest { get; set; }

            [JsonProperty("is_admin")]
            public string IsAdmin { get; set; }

            [JsonProperty("full_rights")]
            public bool FullRights { get; set; }
        }

        // Classes for Cloud Level calls (config and trends)
        public class AddNew
        {
            /// <summary>
            /// ConfigEnd reads data.config_id from the add-configuration response to link the
            /// uploaded files to the new record.
            /// </summary>
            [JsonProperty("data")]
            public DataClass2 DataData { get; set; }

            [JsonProperty("request")]
            public Request Request { get; set; }

            [JsonProperty("errors")]
            public List<object> Errors { get; set; }

            [JsonProperty("messages")]
            public List<string> Messages { get; set; }
        }

        /// <summary>
        /// Data part of the add-configuration response; only ConfigId is read in this class's code
        /// paths.
        /// </summary>
        public class DataClass2
        {
            [JsonProperty("config_id")]
            public long ConfigId { get; set; }

            [JsonProperty("user_id")]
            public long UserId { get; set; }

            [JsonProperty("tag")]
            public string Tag { get; set; }

            [JsonProperty("model")]
            public string Model { get; set; }

            [JsonProperty("date")]
            public string Date { get; set; }

            [JsonProperty("long_tag")]
            public string LongTag { get; set; }

            [JsonProperty("file_name")]
            public string FileName { get; set; }

            [JsonProperty("notes")]
            public string Notes { get; set; }
        }

        public class Request
        {
            [JsonProperty("model")]
            public string Model { get; set; }

            [JsonProperty("file_name")]
            public string FileName { get; set; }

            [JsonProperty("tag")]
            public string Tag { get; set; }
        }

        // Classes for Cloud Administration
        public class LicenseData
        {
            /// <summary>
            /// The license check's data is parsed into DataClass, so the cloud status is read from
            /// its Cloud field.
            /// </summary>
            [JsonProperty("data")]
            public DataClass DataData3 { get; set; }

            [JsonProperty("request")]
            public Request Request2 { get; set; }

            [JsonProperty("errors")]
            public List<object> Errors { get; set; }

            [JsonProperty("messages")]
            public List<string> Messages { get; set; }
        }

        public class DataClass3
        {
            [JsonProperty("cloud")]
            public string Cloud { get; set; }

            [JsonProperty("cloud_expiration")]
            public DateTimeOffset CloudExpiration { get; set; }
        }

        public class Request2
        {
            [JsonProperty("cloud_license")]
            public long CloudLicense { get; set; }

            [JsonProperty("cloud_password")]
            public string CloudPassword { get; set; }
        }

        // Classes for Cloud configs (trends and saving config)
        public class ConfigDBData
        {
            /// <summary>
            /// These lower-case property names become the JSON keys of each local database record
            /// written by ConfigEnd.
            /// </summary>
            public string tag { get; set; }
            public string model { get; set; }
            public string date { get; set; }
            public string longtag { get; set; }
            public string filename { get; set; }
            public string notes { get; set; }
        }
    }
}
