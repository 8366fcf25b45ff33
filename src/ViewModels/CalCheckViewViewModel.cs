/*
 * Builds a calibration-check report from a saved text record. Update reads the record named by
 * CalRecordFileName and fills two row lists, PV and AO (in mA), that the page binds to. It draws
 * the same data on a one-page PDF, which it saves and opens only when bCreatePDF is set. Update
 * also reads AsFoundAsLeft, Signature and SignatureDate from fields, so these hold their values
 * before it runs. ViewPDF opens an existing PDF, or after a Yes in a dialog goes through
 * ExitConfirm to rerun Update with bCreatePDF set, while Active and Inactive route the device back
 * message to Back.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Input;

using Acr.IO;
using Acr.Settings;
using Acr.UserDialogs;

using DaltaNor.DependencyObjects;
using DaltaNor.Localize;
using DaltaNor.TextResources;
using DaltaNor.Views;

using GalaSoft.MvvmLight;
using Xamarin.Forms;

using Xfinium.Pdf;
using Xfinium.Pdf.Graphics;

namespace DaltaNor.ViewModels
{
    public class CalCheckViewViewModel : BaseMenuPageViewModel
    {
        /// <summary>
        /// Set by the constructor, so it refers to the most recently constructed view model.
        /// </summary>
        public static CalCheckViewViewModel  Instance;
        /// <summary>
        /// Record name without extension: Update and ViewPDF add ".txt" for the record in app data
        /// and ".pdf" for the report in public storage.
        /// </summary>
        public string CalRecordFileName;
        public bool bCreatePDF;
        /// <summary>
        /// Rows for the PV table and the AO table; Update clears and refills both, and the getters
        /// hand out these same instances.
        /// </summary>
        private readonly ObservableCollection<DirFile> _itemsPV;
        private readonly ObservableCollection<DirFile> _itemsAO;
        DirFile _selectedItem;
        public string SignatureDate;
        public string Signature;

        /// <summary>
        /// Both collections exist before any binding reads them; they stay empty until Update fills
        /// them.
        /// </summary>
        public CalCheckViewViewModel( )
        {
            _itemsPV = new ObservableCollection<DirFile>();
            _itemsAO = new ObservableCollection<DirFile>();
            Signature = String.Empty;

            Instance = this;
            BackCommand = new Command(Back);
            PDFCommand = new Command(ViewPDF);
            _selectedItem = null;
            // Announces the two collections so bound lists pick them up.
            RaisePropertyChanged(() => ItemsPV);
            RaisePropertyChanged(() => ItemsAO);
        }

        /// <summary>
        /// Star-sized column proportions for the four table columns, with separate values for
        /// tablets and other devices; DirFile repeats the same set per row.
        /// </summary>
        public GridLength Width1
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Tablet)
                    return new GridLength(0.1, GridUnitType.Star);
                else
                    return new GridLength(0.15, GridUnitType.Star);
            }
        }
        public GridLength Width2
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Tablet)
                    return new GridLength(0.25, GridUnitType.Star);
                else
                    return new GridLength(0.25, GridUnitType.Star);
            }
        }
        public GridLength Width3
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Tablet)
                    return new GridLength(0.30, GridUnitType.Star);
                else
                    return new GridLength(0.25, GridUnitType.Star);
            }
        }
        public GridLength Width4
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Tablet)
                    return new GridLength(0.20, GridUnitType.Star);
                else
                    return new GridLength(0.20, GridUnitType.Star);
            }
        }

        public string AsFoundAsLeft { get; set; }

        public ObservableCollection<DirFile> ItemsPV
        {
            get { return _itemsPV; }
        }
        public ObservableCollection<DirFile> ItemsAO
        {
            get { return _itemsAO; }
        }
        /// <summary>
        /// The setter stores nothing, so the value read back is the one kept in _selectedItem,
        /// which the constructor and Update set to null.
        /// </summary>
        public DirFile Item
        {
            get { return _selectedItem; }
            set
            {
            }
        }
        public bool BackVisible { get; private set; }

        /// <summary>
        /// Gives the main body 0.73 of the star-sized space.
        /// </summary>
        public override GridLength MainBodyHeight
        {
            get { return new GridLength(0.73, GridUnitType.Star); }
        }

        public ICommand BackCommand { get; private set; }
        public ICommand PDFCommand { get; private set; }

        /// <summary>
        /// While the page is active, the app's "BackPressed" message runs Back; Inactive removes
        /// that subscription.
        /// </summary>
        public override void Active()
        {
            MessagingCenter.Subscribe<App>(this, "BackPressed", (sender) => Back());
        }

        public override void Inactive()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
        }

        /// <summary>
        /// Loads the record, fills both row lists and draws the report. It returns early with an
        /// alert when the record file is missing. Parsing assumes the fixed line layout traced
        /// below, reading values with an en-US culture. v tracks the vertical drawing position and
        /// grows by 13 for each text line.
        /// </summary>
        public void Update()
        {
            string scratch, sread, sreadAO, surv, slrv, spoints, sunit, errorcalc, read, readAO, sformat;
            string appuifolder;
            float RV, AOV, pvStep, aoStep, PV, AO, errorPV, errorAO;
            double v;
            int index, AOindex, decIndex, calIndex, pointIndex;
            bool bErrorPV, bErrorAO, bFirstLine;
            Acr.IO.IFile CalRecordFile;
            StreamReader reader;
            PdfFont fontHeader, fontSignature, fontFooter, fontUser;
            PdfStandardFont  stdfontRegular, stdfontBold, stdfontOblique, stdfontHeiseiMin, stdfontHeiseiKakuGothic, stdfontKozMin;
            PdfUnicodeTrueTypeFont ttfFont;
            Stream stream;
            IFileServices fileServices;
            INativeServices native;
            string pdiFooter = String.Empty;
            string pdiHeader = String.Empty;
            string FileFolder = String.Empty;
            byte DisplayLanguageCode;

            // Cleared first, so a rerun such as the one from ExitConfirm does not append to the
            // earlier rows.
            _itemsPV.Clear();
            _itemsAO.Clear();

            fileServices = DependencyService.Get<IFileServices>();
            appuifolder = fileServices.ExternalStoragePath;

            // A missing record leaves both lists empty, and the alert is the only result.
            if (!FileSystem.Current.AppData.FileExists(CalRecordFileName + ".txt"))
            {
                UserDialogs.Instance.Alert(TextResource.CalCheckViewPage_InvalidFileID, TextResource.CalCheckListPage_CalCheckErrorID);

                return;
            }

            // Adjust user entered text
            if (Settings.Current.Contains("Header"))
                pdiHeader = Settings.Current.Get<string>("Header");
            // Each setting keeps its empty-string default unless it was saved earlier.
            if (Settings.Current.Contains("Footer"))
                pdiFooter = Settings.Current.Get<string>("Footer");
            if (Settings.Current.Contains("FileLocation"))
                FileFolder = String.Concat(appuifolder, Settings.Current.Get<string>("FileLocation"));


            // Without a saved "DDLanguage" value, the code is FromDevice, which lets the culture
            // switch below choose fontUser.
            DisplayLanguageCode = (byte)LanguageType.FromDevice;
            if (Settings.Current.Contains("DDLanguage"))
                DisplayLanguageCode = Settings.Current.Get<byte>("DDLanguage");

            stdfontRegular = new PdfStandardFont(PdfStandardFontFace.Helvetica, 12);
            stdfontBold = new PdfStandardFont(PdfStandardFontFace.HelveticaBold, 12);
            stdfontOblique = new PdfStandardFont(PdfStandardFontFace.HelveticaOblique, 12);
            stdfontHeiseiMin = new PdfStandardFont(PdfStandardFontFace.HeiseiMinW3, 12);
            stdfontHeiseiKakuGothic = new PdfStandardFont(PdfStandardFontFace.HeiseiKakuGothicW5, 12);
            stdfontKozMin = new PdfStandardFont(PdfStandardFontFace.KozMinProRegular, 12);
            // The font for record text follows the device display-language setting, numbered as
            // LanguageType and the Settings page list it. The culture switch below may replace
            // it, but only while that setting is FromDevice.
            switch(DisplayLanguageCode)
            {
                case (byte)LanguageType.English:
                case (byte)LanguageType.German:
                case (byte)LanguageType.French:
                case (byte)LanguageType.Italian:
                case (byte)LanguageType.Spanish:
                case (byte)LanguageType.P_Portuguese:
                    fontUser = stdfontRegular;
                    break;
                case (byte)LanguageType.Japanese:
                    fontUser = stdfontHeiseiMin;
                    break;
                case (byte)LanguageType.Russian:
                    stream = GetEmbeddedResourceStream("Roboto-Light.ttf");
                    ttfFont = new PdfUnicodeTrueTypeFont(stream, 12, true);
                    fontUser = ttfFont;
                    break;
                case (byte)LanguageType.S_Chinese:
                    stream = GetEmbeddedResourceStream("NotoSansCJKtc-Regular.ttf");
                    ttfFont = new PdfUnicodeTrueTypeFont(stream, 12, true);
                    fontUser = ttfFont;
                    break;
                default:
                    fontUser = stdfontRegular;
                    break;
            }

            // Header, signature and footer fonts follow the current culture's two-letter language.
            // Japanese uses the built-in Heisei and KozMin faces, Russian and Chinese use the
            // embedded TrueType files, and everything else uses Helvetica variants.
            var ci = DependencyService.Get<ILocalize>().GetCurrentCultureInfo ();
            switch(ci.TwoLetterISOLanguageName)
            {
                case "ja":      // Japanese
                    fontHeader = stdfontHeiseiMin;
                    fontSignature = stdfontHeiseiKakuGothic;
                    fontFooter = stdfontKozMin;
                    if (DisplayLanguageCode == (byte)LanguageType.FromDevice)
                        fontUser = stdfontHeiseiMin;
                    break;
                case "ru":
                    stream = GetEmbeddedResourceStream("Roboto-Light.ttf");
                    ttfFont = new PdfUnicodeTrueTypeFont(stream, 12, true);
                    fontHeader = ttfFont;
                    fontSignature = ttfFont;
                    fontFooter = ttfFont;
                    if (DisplayLanguageCode == (byte)LanguageType.FromDevice)
                        fontUser = ttfFont;
                    break;
                case "zh":      // Chinese
                    stream = GetEmbeddedResourceStream("NotoSansCJKtc-Regular.ttf");
                    ttfFont = new PdfUnicodeTrueTypeFont(stream, 12, true);
                    fontHeader = ttfFont;
                    fontSignature = ttfFont;
                    fontFooter = ttfFont;
                    if (DisplayLanguageCode == (byte)LanguageType.FromDevice)
                        fontUser = ttfFont;
                    break;
                // fontUser is left as the display-language switch chose it.
                default:
                    fontHeader = stdfontRegular;
                    fontSignature = stdfontBold;
                    fontFooter = stdfontOblique;
                    break;
            }

            var pdffixeddocument = new PdfFixedDocument ();
            var pdfpage = pdffixeddocument.Pages.Add ();

            var pdfbrush = new PdfBrush ();
            var pdfpen = new PdfPen (PdfRgbColor.Black, .5);

            var pdfappearance = new PdfStringAppearanceOptions  {
                   Brush = pdfbrush
                };

            // Header text starts 13 units down, centred on X = 305.
            v = 13;
            var pdflayout = new PdfStringLayoutOptions {
                   VerticalAlign = PdfStringVerticalAlign.Top,
                   HorizontalAlign = PdfStringHorizontalAlign.Center,
                   X = 305,
                   Y = v
                };
            
            // Draw the main title with the user specified header
            pdfappearance.Font = fontSignature;
            // pdiHeader stays empty when no "Header" setting exists.
            pdfpage.Graphics.DrawString(pdiHeader, pdfappearance, pdflayout);

            pdfappearance.Font = fontHeader;
            pdflayout.HorizontalAlign = PdfStringHorizontalAlign.Center;

            // The title line sits 25 units below the header, at Y = 38.
            pdflayout.Y += 25;
            scratch = "Device Calibration Check: Rev 1.0";
            pdfpage.Graphics.DrawString(scratch, pdfappearance, pdflayout);

            // Underline
            pdflayout.HorizontalAlign = PdfStringHorizontalAlign.Left;
            // The rule is at a fixed height of 65, independent of v.
            pdfpage.Graphics.DrawLine(pdfpen, 25,65, 590,65);

            pdflayout.HorizontalAlign = PdfStringHorizontalAlign.Left;
            pdflayout.X = 25;
            // v goes from 13 to 78, the first line below the rule, with left-aligned text from X =
            // 25 on.
            v += 65;
            pdflayout.Y = v;

            reader = new StreamReader(FileSystem.Current.AppData.GetFile(CalRecordFileName + ".txt").OpenRead());
            pointIndex = 0;
            if (!bCreatePDF)
            {
                scratch = reader.ReadLine();            // Line 1 = Model
                scratch = reader.ReadLine();            // Line 2 = Serial Number
                scratch = reader.ReadLine();
                scratch = reader.ReadLine();
                scratch = reader.ReadLine();
                scratch = reader.ReadLine();
                scratch = reader.ReadLine();
                scratch = reader.ReadLine();
                scratch = reader.ReadLine();
                scratch = reader.ReadLine();
            }
            else
            {
                scratch = reader.ReadLine();            // Line 1 = Model
                for (int i = 0; i < 9; i++)
                {
                    scratch = reader.ReadLine();    // Lines 2 thru 10 = Note, User, Date, Time, & Health
                    v += 13;
                    pdflayout.Y = v;
                    pdfpage.Graphics.DrawString(scratch, pdfappearance, pdflayout);                
                }
            }

            scratch = reader.ReadLine();
            index = scratch.IndexOf("URV:");
            if (index == -1)
            {              
                scratch = reader.ReadLine();
            }
            // The value starts two characters after the first colon (the colon and one space) and
            // ends at the next space if there is one. For example, "URV: 100.0 psi" gives "100.0".
            // The whole line is still drawn.
            surv = scratch;
            index = surv.IndexOf(':');
            surv = surv.Substring(index + 2);
            index = surv.IndexOf(' ');
            if (index != -1)
                surv = surv.Substring(0, index);

            v += 13;
            pdflayout.Y = v;
            pdfpage.Graphics.DrawString(scratch, pdfappearance, pdflayout);                

            // The lower range value is cut out the same way as the upper one.
            scratch = reader.ReadLine();
            slrv = scratch;
            index = slrv.IndexOf(':');
            slrv = slrv.Substring(index + 2);
            index = slrv.IndexOf(' ');
            if (index != -1)
                slrv = slrv.Substring(0, index);
            v += 13;
            pdflayout.Y = v;
            pdfpage.Graphics.DrawString(scratch, pdfappearance, pdflayout);                

            // Everything after ": " is kept, so this line has to end with the bare count for
            // Convert.ToInt16 below.
            scratch = reader.ReadLine();              // Number of point
            spoints = scratch;
            index = spoints.IndexOf(':');
            spoints = spoints.Substring(index + 2);
            v += 13;
            pdflayout.Y = v;
            pdfpage.Graphics.DrawString(scratch, pdfappearance, pdflayout);                

            v += 13;
            pdflayout.Y = v;
            // AsFoundAsLeft is set by the caller; it is drawn but not parsed.
            scratch = AsFoundAsLeft;
            pdfpage.Graphics.DrawString(scratch, pdfappearance, pdflayout);                

            // If this line does not contain "Calibrator", a placeholder is drawn. The line itself
            // stays in scratch, and the loop below uses it as the first data line.
            scratch = reader.ReadLine();                // Device Type
            calIndex = scratch.IndexOf("Calibrator");
            if (calIndex != -1)
            {
                v += 13;
                pdflayout.Y = v;
                pdfpage.Graphics.DrawString(scratch, pdfappearance, pdflayout);                
            }
            else
            {
                v += 13;
                pdflayout.Y = v;
                pdfpage.Graphics.DrawString("Calibrator: ", pdfappearance, pdflayout);                
            }

            // A fixed en-US culture makes "." the decimal separator when parsing the record,
            // whatever the device culture is.
            var provider = new System.Globalization.CultureInfo("en-US");

            RV = Convert.ToSingle(surv, provider) - Convert.ToSingle(slrv, provider);
            // The step in process value between points is spread over (points - 1) intervals, so
            // the first point sits at the lower value and the last at the upper. For example, RV
            // 100 with 5 points gives pvStep = 25, so the expected values are 0, 25, 50, 75,
            // 100. A point count of 1 makes the divisor zero.
            pvStep = ( RV / (Convert.ToInt16(spoints) - 1));
            // The AO span is 16 mA from a 4 mA start, so 5 points give expected values 4, 8, 12,
            // 16 and 20 mA.
            AOV = 16;
            aoStep = AOV / (Convert.ToInt16(spoints) - 1);

            // Two steps leave a blank line before the column headings.
            v += 13;
            v += 13;
            pdfappearance.Font = fontSignature;
            // First heading row: PV over the columns at X 70, 170 and 270, and AO over 350, 430
            // and 500.
            scratch = "PV";
            pdflayout.X = 70;
            pdflayout.Y = v;
            pdfpage.Graphics.DrawString(scratch, pdfappearance, pdflayout);                
            pdflayout.X = 170;
            pdfpage.Graphics.DrawString(scratch, pdfappearance, pdflayout);                
            pdflayout.X = 270;
            pdfpage.Graphics.DrawString(scratch, pdfappearance, pdflayout);                
            scratch = "AO";
            pdflayout.X = 350;
            pdflayout.Y = v;
            pdfpage.Graphics.DrawString(scratch, pdfappearance, pdflayout);                
            pdflayout.X = 430;
            pdfpage.Graphics.DrawString(scratch, pdfappearance, pdflayout);                
            pdflayout.X = 500;
            pdfpage.Graphics.DrawString(scratch, pdfappearance, pdflayout);                
            
            // New line
            v += 13;
            // Second heading row: Point, then Expected, Read and Error under each group.
            scratch = "Point";
            pdflayout.X = 25;
            pdflayout.Y = v;
            pdfpage.Graphics.DrawString(scratch, pdfappearance, pdflayout);                
            scratch = "Expected";
            pdflayout.X = 70;
            pdfpage.Graphics.DrawString(scratch, pdfappearance, pdflayout);                
            pdflayout.X = 350;
            pdfpage.Graphics.DrawString(scratch, pdfappearance, pdflayout);                
            scratch = "Read";
            pdflayout.X = 170;
            pdfpage.Graphics.DrawString(scratch, pdfappearance, pdflayout);                
            pdflayout.X = 430;
            pdfpage.Graphics.DrawString(scratch, pdfappearance, pdflayout);                
            scratch = "Error";
            pdflayout.X = 270;
            pdfpage.Graphics.DrawString(scratch, pdfappearance, pdflayout);                
            pdflayout.X = 500;
            pdfpage.Graphics.DrawString(scratch, pdfappearance, pdflayout);                

            // Display the calibration cycle data

            v += 13;
            // The rule under the headings uses the current v, so it moves with how many record
            // lines were drawn.
            pdfpage.Graphics.DrawLine(pdfpen, 25,v, 590,v);

            // Data rows use the font chosen for the record text, not the heading font.
            pdfappearance.Font = fontUser;

            bFirstLine = true;
            for (;;)
            {
                // End of stream is checked before each read, so a record with no lines left after
                // the header gives empty lists without an alert. A first data line already held
                // in scratch (see below) is used before that.
                if (reader.EndOfStream == true && !(bFirstLine && calIndex == -1))
                    break;
                // On the first pass a fresh line is read only when the device-type line was a real
                // calibrator line. Otherwise the line already in scratch is parsed.
                if (bFirstLine)
                {
                    if (calIndex != -1)
                        scratch = reader.ReadLine();
                    bFirstLine = false ;
                }
                else
                    scratch = reader.ReadLine();
                // An empty line ends the loop after an alert and a return to the list page. Rows
                // added before it remain, and the code after the loop still draws the signature
                // and, with bCreatePDF, saves the PDF.
                if (scratch == "")
                {
                    UserDialogs.Instance.Alert("No Calibration Records in file", "CalCheck");
                    Back();
                    break;
                }
                // Take a line such as "PV:12.50 psi,AO:8.000 mA". The first comma is at 12, so
                // sread = Substring(3, 9) = "12.50 psi". sreadAO starts four characters after the
                // comma: "8.000 mA". read and readAO are then the text before the first space:
                // "12.50" and "8.000".
                sread = scratch;
                index = sread.IndexOf(',');
                sread = sread.Substring(3,(index - 3));
                sreadAO = scratch;
                sreadAO = sreadAO.Substring(index + 4);
                index = sread.IndexOf(' ');
                read = sread.Substring(0, index);
                index = sreadAO.IndexOf(' ');
                readAO = sreadAO.Substring(0, index);

                // Try to get units
                AOindex = scratch.IndexOf("AO");
                index = scratch.IndexOf(' ');
                sunit = scratch.Substring(index, (AOindex - index - 1));

                // Determine number of decimal places
                decIndex = scratch.IndexOf('.');
                if (decIndex > AOindex)
                    sformat = "0";
                else
                {
                    switch (scratch.Substring(decIndex, index - decIndex).Length - 1)
                    {
                        case 0: sformat = "0";
                                break;
                        case 1: sformat = "0.0";
                                break;
                        case 2: sformat = "0.00";
                                break;
                        case 3: sformat = "0.000";
                                break;
                        case 4: sformat = "0.0000";
                                break;
                        case 5: sformat = "0.00000";
                                break;
                        case 6: sformat = "0.000000";
                                break;
                        default: sformat = "0.000000";
                                break;
                    }
                }

                // pointIndex is still zero-based here, so point 0 expects the lower range value
                // and each later point adds one pvStep.
                PV = Convert.ToSingle(slrv, provider) + pointIndex * pvStep;
                AO = 4 + pointIndex * aoStep;

                bErrorPV = false;
                bErrorAO = false;

                // Errors are percent of span. Expected 25 with read 25.5 and RV 100 gives 0.50%.
                // AO expected 8 with read 8.04 over 16 gives 0.25%.
                if (read != "nan")
                    errorPV = Math.Abs((PV - Convert.ToSingle(read, provider))/RV*100);
                else
                {
                    // A "nan" reading is not parsed; the flag makes the row show "Calc Err"
                    // instead of this 100.
                    errorPV = 100;
                    bErrorPV = true;
                }
                if (readAO != "nan")
                    errorAO = Math.Abs((AO - Convert.ToSingle(readAO, provider))/AOV*100);
                else
                {
                    errorAO = 100;
                    bErrorAO = true;
                }
                errorcalc = "Calc Err";

                // Incremented before the rows are added, so displayed point numbers start at 1
                // while the expected values above used the zero-based count.
                pointIndex += 1;
                // The Read column shows sread as it appears in the file, units included, rather
                // than the parsed number.
                if (bErrorPV)
                    _itemsPV.Add(new DirFile(pointIndex.ToString(), PV.ToString(sformat) + sunit, sread, errorcalc));
                else
                    _itemsPV.Add(new DirFile(pointIndex.ToString(), PV.ToString(sformat) + sunit, sread, errorPV.ToString("0.00") + "%"));
                if (bErrorAO)
                    _itemsAO.Add(new DirFile(pointIndex.ToString(), AO.ToString("0.000") + " mA", sreadAO, errorcalc));
                else
                    _itemsAO.Add(new DirFile(pointIndex.ToString(), AO.ToString("0.000") + " mA", sreadAO, errorAO.ToString("0.00") + "%"));
                    
                // Draw the data line
                v += 13;

                pdflayout.Y = v;
                scratch = pointIndex.ToString();
                pdflayout.X = 25;
                pdfpage.Graphics.DrawString(scratch, pdfappearance, pdflayout);

                scratch = PV.ToString(sformat) + sunit;
                pdflayout.X = 70;
                pdfpage.Graphics.DrawString(scratch, pdfappearance, pdflayout);                

                scratch = sread;
                pdflayout.X = 170;
                pdfpage.Graphics.DrawString(scratch, pdfappearance, pdflayout);

                if (bErrorPV)
                    scratch = errorcalc;
                else
                    scratch = errorPV.ToString("0.00") + "%";
                pdflayout.X = 270;
                pdfpage.Graphics.DrawString(scratch, pdfappearance, pdflayout);

                // AO expected values always use three decimals and the " mA" suffix, whatever
                // format the PV column uses.
                scratch = AO.ToString("0.000") + " mA";
                pdflayout.X = 350;
                pdfpage.Graphics.DrawString(scratch, pdfappearance, pdflayout);
                
                scratch = sreadAO;
                pdflayout.X = 430;
                pdfpage.Graphics.DrawString(scratch, pdfappearance, pdflayout);

                if (bErrorAO)
                    scratch = errorcalc;
                else
                    scratch = errorAO.ToString("0.00") + "%";
                pdflayout.X = 500;
                pdfpage.Graphics.DrawString(scratch, pdfappearance, pdflayout);
            }

            // Disposed after the loop, whether it ended at end of stream or on an empty line.
            reader.Dispose();

            // Four steps leave three blank lines above the certification text.
            v += 13;
            v += 13;
            v += 13;
            v += 13;

            scratch = "I certify that this electronic signature is the legal equivalent to my hand written signature.";
            pdflayout.X = 70;
            pdflayout.Y = v;
            pdfpage.Graphics.DrawString(scratch, pdfappearance , pdflayout);
            scratch = "I further certify that I performed the Calibration Check on the indicated date and that I";
            v += 13;
            pdflayout.Y = v;
            pdfpage.Graphics.DrawString(scratch, pdfappearance , pdflayout);
            scratch = "followed the appropriate procedures.";
            v += 13;
            pdflayout.Y = v;
            pdfpage.Graphics.DrawString(scratch, pdfappearance , pdflayout);

            v += 13;
            v += 13;

            // An empty signature is replaced in the field itself, so later calls see "Not Signed".
            // Only a real signature gets the date appended.
            if (Signature == "")
                Signature = "Not Signed";
            if (Signature == "Not Signed")
                scratch = "Signed by: " + Signature;
            else
                scratch = "Signed by:  " + Signature + "  " + SignatureDate;

            pdflayout.Y = v;
            pdfpage.Graphics.DrawString(scratch, pdfappearance, pdflayout);

            // Drawing on the page ends here; everything after this only saves or refreshes
            // bindings.
            pdfpage.Graphics.CompressAndClose();

            if (bCreatePDF)
            {
                // Any existing report is deleted first, so Create starts a new file under the same
                // name.
                CalRecordFile = FileSystem.Current.Public.GetFile(CalRecordFileName + ".pdf");
                if (CalRecordFile.Exists)
                    CalRecordFile.Delete();
                stream = CalRecordFile.Create();
                pdffixeddocument.Save (stream);            
                stream.Flush();
                stream.Dispose();

                native = DependencyService.Get<INativeServices>();
                // The file is fetched again and its existence checked before the viewer is asked
                // to open it. The launch is posted to the main thread.
                CalRecordFile = FileSystem.Current.Public.GetFile(CalRecordFileName + ".pdf");
                if (CalRecordFile.Exists)
                {
                    Device.BeginInvokeOnMainThread (() => native.LaunchPDFViewer(CalRecordFileName + ".pdf"));
                }
                else
                {
                    UserDialogs.Instance.Alert(String.Concat("PDF file could not be opened.  Looking for ", CalRecordFileName, ".pdf"), "CalCheck");
                }
            }

            // The selection is reset, and change notices refresh the bound lists, BackVisible and
            // AsFoundAsLeft.
            _selectedItem = null;

            RaisePropertyChanged(() => ItemsPV);
            RaisePropertyChanged(() => ItemsAO);

            RaisePropertyChanged(() => BackVisible);

            RaisePropertyChanged(() => AsFoundAsLeft);
         }

        /// <summary>
        /// Drops the back-message subscription before leaving, so a later press does not reach this
        /// page; the detail page switches to the calibration-check list.
        /// </summary>
        private void Back()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
            HomePage.Instance.SetDetailPage( HomePage.MenuPages.CalCheckList);
        }

        /// <summary>
        /// Opens the saved report when it exists. Otherwise it asks whether to build one, and a Yes
        /// goes through ExitConfirm to a full Update with bCreatePDF set.
        /// </summary>
        private void ViewPDF()
        {
            INativeServices native;

            native = DependencyService.Get<INativeServices>();
            Acr.IO.IFile CalRecordFile = FileSystem.Current.Public.GetFile(CalRecordFileName + ".pdf");
            if (CalRecordFile.Exists)
            {
                Device.BeginInvokeOnMainThread (() => native.LaunchPDFViewer(CalRecordFileName + ".pdf"));
            }
            else
            {
                var confirmation = new ConfirmConfig
                {
                    Title   = "CalCheck",
                    CancelText = TextResource.NoID,
                    OkText = TextResource.YesID,
                    Message = "PDF file could not be opened.  Create a PDF file from the calibration data?",
                };
                    confirmation.OnAction = (exit) =>
                    {
                        ExitConfirm(exit);
                    };

                UserDialogs.Instance.Confirm(confirmation);
            }
        }

        /// <summary>
        /// Picks the one manifest resource whose name ends with resourceFileName, ignoring case.
        /// Single throws when no resource name matches or when more than one does.
        /// </summary>
        private static Stream GetEmbeddedResourceStream(string resourceFileName)
        {
            Assembly assembly = typeof(CalCheckViewViewModel).GetTypeInfo().Assembly;

            string[] resourceNames = assembly.GetManifestResourceNames();
            string[] filteredResourceNames = resourceNames.Where(x => x.EndsWith(resourceFileName, StringComparison.OrdinalIgnoreCase)).ToArray();
            return assembly.GetManifestResourceStream(filteredResourceNames.Single());
        }

        /// <summary>
        /// Only a Yes (true) sets bCreatePDF and reruns Update, which rereads the record, rebuilds
        /// the rows, and saves and opens the PDF.
        /// </summary>
        private void ExitConfirm( bool exit )
        {
            if (exit)
            {
                bCreatePDF = true;
                Update();
            }
        }

        /// <summary>
        /// One table row, holding already-formatted strings for point number, expected value,
        /// reading and error. It is read-only after construction, and it carries the same column
        /// widths as the view model so a row template can bind to them.
        /// </summary>
        public class DirFile
        {
            private readonly string _index;
            private readonly string _expected;
            private readonly string _read;
            private readonly string _error;

            public DirFile(string index, string expected, string read, string error)
            {
                _index = index;
                _expected = expected;
                _read = read;
                _error = error;
            }

            public string Index { get { return _index; } }
            public string Expected { get { return _expected; } }
            public string Read { get { return _read; } }
            public string Error { get { return _error; } }

            public GridLength Width1
            {
                get
                {
                    if (Device.Idiom == TargetIdiom.Tablet)
                        return new GridLength(0.1, GridUnitType.Star);
                    else
                        return new GridLength(0.15, GridUnitType.Star);
                }
            }
            public GridLength Width2
            {
                get
                {
                    if (Device.Idiom == TargetIdiom.Tablet)
                        return new GridLength(0.25, GridUnitType.Star);
                    else
                        return new GridLength(0.25, GridUnitType.Star);
                }
            }
            public GridLength Width3
            {
                get
                {
                    if (Device.Idiom == TargetIdiom.Tablet)
                        return new GridLength(0.30, GridUnitType.Star);
                    else
                        return new GridLength(0.25, GridUnitType.Star);
                }
            }
            public GridLength Width4
            {
                get
                {
                    if (Device.Idiom == TargetIdiom.Tablet)
                        return new GridLength(0.20, GridUnitType.Star);
                    else
                        return new GridLength(0.20, GridUnitType.Star);
                }
            }
        }
    }
}
