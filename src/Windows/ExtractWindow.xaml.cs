/*
 * Finds patent numbers in typed text or in loaded PDF and text files, and lets the user choose
 * which ones to keep. Every text change reruns the regex search. New candidates that start with a
 * known country code are added to the bound Numbers list, and entries no longer found are dropped.
 * When the dialog closes with Extract, the caller reads the enabled entries from Numbers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PatentWaiter.Windows
{
    /// <summary>
    /// Interaktionslogik für ExtractWindow.xaml
    /// </summary>
    public partial class ExtractWindow : Window
    {
        public ObservableCollection<ToggleNumber> Numbers { get; set; }

        public ExtractWindow()
        {
            Numbers = new ObservableCollection<ToggleNumber>();
            InitializeComponent();

            this.previewItemsControl.ItemsSource = Numbers;
        }

        /// <summary>
        /// One preview entry. The caller takes only entries whose Enabled is true.
        /// </summary>
        public class ToggleNumber
        {
            public string Number { get; set; }
            public bool Enabled { get; set; }

            public ToggleNumber(string number, bool enabled = true)
            {
                Number = number;
                Enabled = enabled;
            }
        }

        private void InputTextBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateExtractionPreview();
        }

        /// <summary>
        /// Existing entries are kept rather than rebuilt, so a number the user switched off stays
        /// off while it is still found. Numbers is reread on each pass, so a number found twice is
        /// added once.
        /// </summary>
        private void UpdateExtractionPreview()
        {
            string[] patentNumbers = FindPatentNumbersInText(inputTextBox.Text);
            foreach (string patentNumber in patentNumbers)
            {
                if (!Numbers.Select(n => n.Number).Contains(patentNumber))
                {
                    bool wasParsed = false;
                    foreach (string countryCode in PatentNumber.VALID_COUNTRYCODES)
                    {
                        if (patentNumber.ToUpper().StartsWith(countryCode))
                        {
                            wasParsed = true;
                        }
                    }

                    if (wasParsed)
                    {
                        Numbers.Add(new ToggleNumber(patentNumber));
                    }
                    
                }
            }
            
            // Removals are collected first and applied after the loop, because changing Numbers
            // while enumerating it would throw.
            List<ToggleNumber> toRemove = new List<ToggleNumber>();
            foreach (ToggleNumber toggleNumber in Numbers)
            {
                if (!patentNumbers.Contains(toggleNumber.Number))
                {
                    toRemove.Add(toggleNumber);
                }
                
            }
            foreach (ToggleNumber toggleNumber in toRemove)
            {
                Numbers.Remove(toggleNumber);
            }
        }

        /// <summary>
        /// Returns raw candidates grouped by pattern, possibly with duplicates; the caller filters
        /// them and removes duplicates.
        /// </summary>
        private string[] FindPatentNumbersInText(string text)
        {
            List<string> patentNumbers = new List<string>();

            // Spaces are removed up front for the general pattern, so its optional spaces never
            // match a space and numbers split by spaces are joined. The bare formats below are
            // matched in the text as written, so a word before a number does not touch its digits;
            // a two-letter code before one is left to the general pattern.
            string writtenText = text;
            text = text.Replace(" ", "");

            // general numbers
            MatchCollection generalMatches = Regex.Matches(text, @"([A-Za-z]{2}) ?(([0-9][,.\-\/ ]?){6,12}) ?([A-Za-z][0-9])?");
            // The pattern takes two letters, then six to twelve digits, each optionally followed
            // by one separator, then an optional letter-digit code. For example, "EP 1 234 567 B1"
            // is stripped to "EP1234567B1" and matches as a whole.
            patentNumbers.AddRange(generalMatches.Cast<Match>().Select(m => PatentUtils.SanitizeInput(m.Value)));

            // us format numbers
            MatchCollection usMatches = Regex.Matches(writtenText, @"(?<![A-Za-z0-9]|\b[A-Za-z]{2} ?)[0-9]{1,2},[0-9]{3},[0-9]{3}");
            // Bare comma-grouped numbers such as "6,123,456" become "US " plus the sanitised
            // match.
            patentNumbers.AddRange(usMatches.Cast<Match>().Select(m => "US " + PatentUtils.SanitizeInput(m.Value)));

            // year/serial format numbers
            MatchCollection usYearSerialMatches = Regex.Matches(writtenText, @"(?<![A-Za-z0-9]|\b[A-Za-z]{2} ?)[0-9]{4}/[0-9]{7}");
            // A four-digit year, a slash and a seven-digit serial, as in "2004/1234567", is
            // labelled US; the six-digit form below is labelled WO.
            patentNumbers.AddRange(usYearSerialMatches.Cast<Match>().Select(m => "US " + PatentUtils.SanitizeInput(m.Value)));
            // A seven-digit serial also contains a six-digit run; the trailing lookahead stops the
            // six-digit pattern from matching inside a seven-digit serial.
            MatchCollection woYearSerialMatches = Regex.Matches(writtenText, @"(?<![A-Za-z0-9]|\b[A-Za-z]{2} ?)[0-9]{4}/[0-9]{6}(?![0-9])");
            patentNumbers.AddRange(woYearSerialMatches.Cast<Match>().Select(m => "WO " + PatentUtils.SanitizeInput(m.Value)));

            return patentNumbers.ToArray();
        }

        private void ExtractButton_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            this.Close();
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            this.Close();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "PDF files (*.pdf)|*.pdf|Text files (*.txt)|*.txt|All files (*.*)|*.*";
            openFileDialog.FilterIndex = 0;
            openFileDialog.Multiselect = true;
            openFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The placeholder text is cleared before the first file is appended, so it is not
                // searched.
                if (inputTextBox.Text == "Enter text here...")
                {
                    inputTextBox.Text = "";
                }
                // Setting Text raises TextChanged, so the preview is rebuilt after every appended
                // file.
                foreach (string fileName in openFileDialog.FileNames)
                {
                    // Only a .pdf extension, in any letter case, goes to the PDF reader; any other
                    // file is read as plain text.
                    if (fileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                    {
                        ExtractPdf(fileName);
                    }
                    else
                    {
                        ExtractTxt(fileName);
                    }
                }
            }
        }

        private void ExtractPdf(string fileName)
        {
            StringBuilder sb = new StringBuilder();
            using (Stream stream = File.OpenRead(fileName))
            {
                using (PdfDocument document = PdfReader.Open(stream, PdfDocumentOpenMode.Import))
                {
                    foreach (PdfPage page in document.Pages)
                    {
                        // Lines are joined with no separator, so the end of one line runs straight
                        // into the start of the next.
                        foreach (string line in page.ExtractText())
                        {
                            sb.Append(line);
                        }
                    }
                }
            }

            inputTextBox.Text += sb.ToString();
        }

        private void ExtractTxt(string fileName)
        {
            inputTextBox.Text += File.ReadAllText(fileName);
        }
    }
}
