/*
 * Splits pasted text into one PatentJob per non-blank line, adds each to the observable Jobs list
 * and runs them all at once, completing when every job's task has finished.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;


namespace PatentWaiter
{
    public class PatentGrabber
    {
        public ObservableCollection<PatentJob> Jobs = new ObservableCollection<PatentJob>();

        public async Task StartAsync(string rawPatentNumbers)
        {
            // Splitting on each newline character separately leaves an empty entry between the two
            // characters of a CRLF pair, which the blank check skips.
            string[] patentNumbers = rawPatentNumbers.Split(Environment.NewLine.ToCharArray());
            List<Task> tasks = new List<Task>();
            for (int i = 0; i < patentNumbers.Length; i++)
            {
                if (patentNumbers[i].Trim() != "")
                {
                    this.Jobs.Add(new PatentJob(patentNumbers[i]));
                    tasks.Add(this.Jobs[this.Jobs.Count-1].StartAsync());
                }
            }

            //wait for all jobs to finish
            await Task.WhenAll(tasks.ToArray());
        }
    }
}
