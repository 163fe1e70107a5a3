/*
 * Tracks the download of one patent document and reports its status, page count and log lines
 * through property-change notifications for binding. StartAsync runs Start on a worker thread.
 * Start parses the raw input. In expert mode it fetches the entered kind code exactly. Otherwise
 * FigureWantedPatent normalises US numbers, and DownloadPatent falls back across other kind codes
 * and, for EP numbers, to a related WO number. All network work goes through the RequestHandler
 * made in the constructor, and Abort cancels both the task token and that handler.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace PatentWaiter
{
    public class PatentJob : INotifyPropertyChanged
    {
        /// <summary>
        /// WaitingForStart is the state set by the constructor. SuccessfulWarning marks a download
        /// that succeeded only with a kind code other than the one entered.
        /// </summary>
        public enum JobStatus
        {
            Downloading = 0,
            Successful = 1,
            SuccessfulWarning = 2,
            Error = 3,
            WaitingForStart = 4
        }

        /// <summary>
        /// These are fallback orders tried after the entered kind code fails. The country-specific
        /// first-pass lists are used for US and DE. The FINAL lists drive the second pass, which
        /// also admits bare A and B and, for DE only, U1.
        /// </summary>
        public static string[] KIND_PRIORITIES = { "A1", "A2", "B1", "B2", "B3", "B4" };
        public static string[] KIND_PRIORITIES_US = { "A", "A1", "A2", "B1", "B2", "B3", "B4" };
        public static string[] KIND_PRIORITIES_DE = { "A1", "A2", "B1", "B2", "B3", "B4", "U1" };
        public static string[] KIND_PRIORITIES_FINAL = { "A1", "A2", "B1", "B2", "B3", "B4", "A", "B" };
        public static string[] KIND_PRIORITIES_FINAL_DE = { "A1", "A2", "B1", "B2", "B3", "B4", "A", "B", "U1" };
        
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private JobStatus statusValue;
        public JobStatus Status
        {
            get => statusValue;
            set
            {
                statusValue = value;
                OnPropertyChanged();
            }
        }

        private PatentNumber patentNumberValue;
        public PatentNumber PatentNumber
        {
            get => patentNumberValue;
            set
            {
                patentNumberValue = value;
                OnPropertyChanged();
            }
        }
        public string PdfPath = "";

        private ObservableCollection<string> logValue = new ObservableCollection<string>();
        public ObservableCollection<string> Log
        {
            get => logValue;
            set
            {
                logValue = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Rebuilt on each read by joining the log lines with newlines; the constructor raises its
        /// change notification whenever Log changes.
        /// </summary>
        public string LogTooltipString
        {
            get => string.Join(Environment.NewLine, Log);
        }

        private int processedPagesValue;
        public int ProcessedPages
        {
            get => processedPagesValue;
            set
            {
                processedPagesValue = value;
                OnPropertyChanged();
            }
        }

        private int numberOfPagesValue;
        public int NumberOfPages
        {
            get => numberOfPagesValue;
            set
            {
                numberOfPagesValue = value;
                OnPropertyChanged();
            }
        }


        private bool ignoreProgressValue;
        public bool IgnoreProgress
        {
            get => ignoreProgressValue;
            set
            {
                ignoreProgressValue = value;
                OnPropertyChanged();
            }
        }

        private string rawPatentNumber;
        private RequestHandler handler;
        /// <summary>
        /// Null until StartAsync runs, hence the null-conditional cancel in Abort.
        /// </summary>
        private CancellationTokenSource mainSource = null;

        public PatentJob(string rawPatentNumber) { 
            this.rawPatentNumber = rawPatentNumber;
            this.statusValue = JobStatus.WaitingForStart;
            // Made here, so an Abort before Start has run still reaches the handler.
            this.handler = new RequestHandler(this);
            this.logValue.CollectionChanged += (sender, args) =>
            {
                OnPropertyChanged("LogTooltipString");
            };
        }


        public async Task StartAsync()
        {
           // The token only prevents Start from being scheduled if it is cancelled before Start
           // begins; Start never checks it once running.
           mainSource = new CancellationTokenSource();
           await Task.Run(Start, mainSource.Token);            
        }

        private void Start()
        {
            Status = JobStatus.Downloading;

            try
            {
                // Any parsing exception ends the job as Error, for example input shorter than two
                // characters after sanitising. PatentNumber still receives the raw text so the job
                // shows what was typed.
                this.PatentNumber = PatentNumber.FromString( PatentUtils.SanitizeInput(rawPatentNumber) );
            } catch {
                LogMessage("Unable to parse input. Please enter a valid number.");
                this.PatentNumber = new PatentNumber { Number = rawPatentNumber };
                Status = JobStatus.Error;
                return;
            }

            // Expert mode skips US correction and every kind-code fallback.
            if (Properties.Settings.Default.ExpertMode)
            {
                DownloadPatentRaw(PatentNumber);
            }
            else
            {
                var wantedPatentNum = FigureWantedPatent();
                DownloadPatent(wantedPatentNum);

            }
        }

        /// <summary>
        /// Works on a clone so the displayed PatentNumber keeps the parsed input. An unknown
        /// country code only logs a warning, and the lookup still goes ahead.
        /// </summary>
        PatentNumber FigureWantedPatent()
        {
            PatentNumber wantedNum = this.PatentNumber.Clone();

            //verification that we have a valid country code.
            if (!PatentNumber.VALID_COUNTRYCODES.Contains(wantedNum.CountryCode))
            {
                LogMessage(wantedNum.CountryCode + " is not a valid country code.", LogLevel.Warn);
            }

            //check us patent number for correct number of digits.
            if (wantedNum.CountryCode.Equals("US") && wantedNum.Number.Length > 8)
            {
                // US numbers longer than eight characters are read as a four-character year plus
                // serial. Characters at index 4 are removed, or zeros inserted there, until the
                // length is 11 for years 2022 and later, else 10. For example, 20201234567 for
                // 2020 becomes 2020234567, and 2022123456 becomes 20220123456.
                var number = wantedNum.Number;
                bool valid = Int32.TryParse(wantedNum.Number.Substring(0, 4), out int year);

                int requiredDigits = (valid && year >= 2022) ? 11 : 10;
                while (number.Length > requiredDigits)
                {
                    number = number.Remove(4, 1);
                }
                while (number.Length < requiredDigits)
                {
                    number = number.Insert(4, "0");
                }

                //check if there was a change in number.
                if (!wantedNum.Number.Equals(number))
                {
                    wantedNum.Number = number;
                    LogMessage($"US patent number was corrected to {wantedNum}.");
                }
            }
            return wantedNum;
        }

        private void DownloadPatent(PatentNumber patentNumber)
        {
            // An empty list of available kind codes ends the job at once; nothing can be tried.
            var avail_kinds_all = handler.GetKindcodes(patentNumber);
            if (avail_kinds_all.Length == 0)
            {
                LogMessage("No kind codes were found.", LogLevel.Error);
                Status = JobStatus.Error;
                return;
            }
            
            //first check if kind code exists, then download all pages.
            if (avail_kinds_all.Contains(patentNumber.KindCode))
            {
                // A page count of one or less counts as no usable document. Like a failed
                // DownloadPages, it falls through to the alternatives below.
                int numberOfPages = handler.GetPageCount(patentNumber);
                if(numberOfPages > 1)
                {
                    this.NumberOfPages = numberOfPages;
                    if (handler.DownloadPages(patentNumber, numberOfPages))
                    {
                        this.Status = JobStatus.Successful;
                        LogMessage("Download finished successfully.");
                        return;
                    }
                }
            }
            //check if other kind codes can be found. If so, try downloading them.
            if (avail_kinds_all.Where((k) => KIND_PRIORITIES_FINAL_DE.Contains(k) && k != patentNumber.KindCode).Count() > 0)
            {
                List<string> alreadyTriedKindCodes = new List<string>();

                // The first pass compares first letters, so it needs an entered kind code. With B1
                // entered and A1 and B2 available, only B2 is tried here.
                if (patentNumber.KindCode != "")
                {
                    LogMessage($"No document found for original kind code {patentNumber.KindCode}. These other kind codes were found: {String.Join(", ", avail_kinds_all.Where((k) => KIND_PRIORITIES_FINAL_DE.Contains(k) && k != patentNumber.KindCode))}");

                    //first, we try to download patents based on their kind codes

                    var kind_priorities = patentNumber.CountryCode switch
                    {
                        "DE" => KIND_PRIORITIES_DE,
                        "US" => KIND_PRIORITIES_US,
                        _ => KIND_PRIORITIES
                    };
                    foreach (string kind in kind_priorities)
                    {
                        if (avail_kinds_all.Contains(kind) && kind[0] == patentNumber.KindCode[0])
                        {
                            // Codes are recorded before their result is known, so the second pass
                            // skips them even when their download failed.
                            alreadyTriedKindCodes.Add(kind);
                            LogMessage("Trying kind code: " + kind);
                            int numberOfPages = handler.GetPageCount(patentNumber, kind);
                            if (numberOfPages > 1)
                            {
                                this.NumberOfPages = numberOfPages;
                                if (handler.DownloadPages(patentNumber, numberOfPages, kind))
                                {
                                    this.Status = JobStatus.SuccessfulWarning;
                                    LogMessage("Download finished successfully.");
                                    return;
                                }
                            }
                        }
                    }
                }

                if (patentNumber.KindCode == "")
                {
                    LogMessage($"No kind code was entered. These kind codes were found: {String.Join(", ", avail_kinds_all)}");
                }
                // The second pass ignores the first letter, so with B1 entered it can still reach
                // A1. For countries other than DE, U1 is never tried.
                string[] final_priorities;
                if (patentNumber.CountryCode == "DE")
                    final_priorities = KIND_PRIORITIES_FINAL_DE;
                else 
                    final_priorities = KIND_PRIORITIES_FINAL;

                foreach (string kind in final_priorities)
                {
                    if (avail_kinds_all.Contains(kind) && !alreadyTriedKindCodes.Contains(kind))
                    {
                        LogMessage("Trying kind code: " + kind);
                        int numberOfPages = handler.GetPageCount(patentNumber, kind);
                        if (numberOfPages > 1)
                        {
                            this.NumberOfPages = numberOfPages;
                            if (handler.DownloadPages(patentNumber, numberOfPages, kind))
                            {
                                this.Status = JobStatus.SuccessfulWarning;
                                LogMessage("Download finished successfully.");
                                return;
                            }
                        }
                    }
                }

                LogMessage("No documents found after trying all kind codes.");
             
            }
            else
            {
                LogMessage($"No document found for original kind code {patentNumber.KindCode}. No other kind codes are available.");
            }

            // Reached only when every attempt failed. For an EP number the handler may supply a WO
            // number, and the whole procedure repeats for it; the repeat sets the final status.
            if(patentNumber.CountryCode == "EP" && handler.TryFindWoNumber(patentNumber, out PatentNumber wo_number)) {
                LogMessage($"WO patent number was found for EP number. Repeating search for {wo_number}");
                DownloadPatent(wo_number);
                return;
            }

            Status = JobStatus.Error;
            return;
        }

        /// <summary>
        /// Expert-mode download: only the entered kind code is tried, and any failure, including a
        /// page count of one or less, ends as Error.
        /// </summary>
        private void DownloadPatentRaw(PatentNumber pn)
        {
            var avail_kinds = handler.GetKindcodes(pn);
            if(avail_kinds.Length == 0)
            {
                LogMessage("No kind codes were found.", LogLevel.Error);
                Status = JobStatus.Error;
                return;
            }
           
            if (avail_kinds.Contains(pn.KindCode))
            {
                int numberOfPages = handler.GetPageCount(pn);
                if (numberOfPages > 1)
                {
                    NumberOfPages = numberOfPages;
                    if (handler.DownloadPages(pn, numberOfPages))
                    {
                        this.Status = JobStatus.Successful;
                        // Unlike LogMessage, this line goes only to the visible log and not to the
                        // NLog logger.
                        this.Log.Add("Download finished successfully.");
                        return;
                    }
                }
                Status = JobStatus.Error;
            } else
            {
                LogMessage($"Kind code {pn.KindCode} does not exist.", LogLevel.Error);
                Status = JobStatus.Error;
            }
            
        }

        /// <summary>
        /// Adds the message to the job's visible log and writes it to NLog prefixed with the patent
        /// number, at Info level unless another level is given.
        /// </summary>
        public void LogMessage(string message, LogLevel level = null)
        {
            Log.Add(message);
            if(level == null)
                logger.Log(LogLevel.Info, $"{this.PatentNumber}: {message}");
            else
                logger.Log(level, $"{this.PatentNumber}: {message}");
        }

        /// <summary>
        /// Status becomes Error and the cancellation is logged whatever state the job was in,
        /// including an already finished one.
        /// </summary>
        public void Abort()
        {
            mainSource?.Cancel();
            handler.Abort();
            this.Status = JobStatus.Error;
            LogMessage("Download was cancelled.");
        }

        #region Implementation of INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the setters need not pass it.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
