/*
 * Counts errors per source and escalates them. Each ErrorHandler instance tallies calls to
 * logError inside a time window and queues a text record for the engineering log on every call.
 * Once maxErrors calls are reached, it fires its critical handler once and then ignores further
 * errors. processMessage, which is handed to the queued record, writes the record's bytes to the
 * engineering log as a note. Static counters alongside track parse, optode and enqueue errors by
 * the gap since the previous error, and isPressureStuck flags a pressure reading that stays
 * identical for too long.
 */
using System;
using System.Text;
using System.Runtime.CompilerServices;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using SWModules;

namespace HWModules
{
    public class ErrorHandler
    {
        /// <summary>
        /// ErrorType is passed unchanged to the critical handler; nothing in this class branches on
        /// it.
        /// </summary>
        public enum ErrorType { warning, nonCritical, critical }
        /// <summary>
        /// One static buffer is shared by every instance's logError and by processMessage.
        /// </summary>
        public static StringBuilder sbTemp = new StringBuilder(128);

        public delegate void CriticalErrorHandler(object sender, ErrorType e, StringBuilder label);

        /// <summary>
        /// Backing delegate for the criticalErrorHandler event; logError invokes it directly when
        /// the limit is reached.
        /// </summary>
        private CriticalErrorHandler onCriticalError;

        public event CriticalErrorHandler criticalErrorHandler
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { onCriticalError += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { onCriticalError -= value; }
        }

        private int errorCount = 0;
        private int maxErrors = 1;
        private TimeSpan timeLimit = new TimeSpan(0, 0, 0);
        private StringBuilder label = new StringBuilder(64);
        MessageQueue _messageQueue;
        QRecord _msgQEntry;
        private DateTime startTime;
        public ErrorType errorType;
        public bool goneCritical = false;

        public ErrorHandler(int maxErrors, TimeSpan timeLimit,
            StringBuilder label, ErrorType errorType, CriticalErrorHandler ceHandler)
        {
            this.maxErrors = maxErrors;
            // Copies the caller's span without its milliseconds, so 00:10:00.750 becomes exactly
            // 10 minutes.
            this.timeLimit = new TimeSpan(timeLimit.Days, timeLimit.Hours, timeLimit.Minutes, timeLimit.Seconds);
            this.label.Clear().Append(label);
            this.errorType = errorType;
            this.criticalErrorHandler += ceHandler;
            // create a message queue entry for error logging
            _messageQueue = MessageQueue.Instance;
            // This one record is reused for every logError call made by this instance.
            _msgQEntry = new QRecord(512, this.processMessage);

        }
        public ErrorHandler(int maxErrors, long minutes,
            string label, ErrorType errorType, CriticalErrorHandler ceHandler)
        {
            this.maxErrors = maxErrors;
            // One tick is 100 ns, so a minute is 10*1000*1000*60 = 600,000,000 ticks. For example,
            // 5 minutes gives 3,000,000,000 ticks, which fits because the product is computed in
            // long.
            this.timeLimit = new TimeSpan(minutes * 10 * 1000 * 1000 * 60);
            this.label.Clear().Append(label);
            this.errorType = errorType;
            // Assigns directly rather than through the event; the delegate is still null at
            // construction, so the result matches the other constructor's +=.
            this.onCriticalError = ceHandler;
            // create a message queue entry for error logging
            _messageQueue = MessageQueue.Instance;
            _msgQEntry = new QRecord(512, this.processMessage);
        }

        public void logError()

        {
            // Once the handler has fired, goneCritical stays true and every later call returns at
            // once; nothing in this class clears it.
            if (!goneCritical)
            {
                Debug.Print(label.ToString() + ": Processing error");
                if (errorCount == 0)
                {
                    startTime = DateTime.Now;
                    errorCount = 1;

                }
                else
                {
                    // The window is fixed at the first error of a run, not sliding. With timeLimit
                    // 10 minutes and maxErrors 3, errors at 0, 4 and 8 minutes reach 3, but errors
                    // at 0, 4 and 11 minutes restart the count at 1 on the third. A zero timeLimit
                    // restarts the count on every later call, so only a maxErrors of 1 can go
                    // critical.
                    if ((DateTime.Now - startTime) >= timeLimit)
                    {
                        errorCount = 1;
                        startTime = DateTime.Now;
                        Debug.Print(label.ToString() + " Cleared error counter due to time limit expired");
                    }
                    else
                        errorCount++;
                }
                Debug.Print(label.ToString() + ": Error count = " + errorCount.ToString());

                _msgQEntry.timeStamp = DateTime.Now;

                sbTemp.Clear().Append("[ERROR] ");
                sbTemp.Append(label);
                sbTemp.Append(" count = ");
                sbTemp.Append(errorCount.ToString());
                sbTemp.Append(" of ");
                sbTemp.Append(maxErrors.ToString());
                
                // Zeroes the reused buffer first, so bytes left from a longer earlier message
                // don't trail the new text.
                Array.Clear(_msgQEntry.byteArray, 0, _msgQEntry.byteArray.Length);
                byte[] textBytes = Encoding.UTF8.GetBytes(sbTemp.ToString());
                Array.Copy(textBytes, _msgQEntry.byteArray, textBytes.Length);

                _msgQEntry.errorCode = 101;
                _messageQueue.Enqueue(_msgQEntry);

                // The test is >=, so the call that reaches maxErrors is the one that escalates.
                // For example, with maxErrors 1 the very first error goes critical.
                if (errorCount >= maxErrors)
                {
                    onCriticalError(this, errorType, label);
                    goneCritical = true;
                }
            }
        }

        public void processMessage(QRecord qRecord)
        {
            sbTemp.Clear().Append(SafeEncoding.GetChars(qRecord.byteArray));
            EngrLogger.writeToColumns(sbTemp);
        }

        /// <summary>
        /// Matches CriticalErrorHandler, so it can be passed as ceHandler. It forces the recovery
        /// state, stores the triggering label in the reason, and writes that reason to the
        /// engineering log.
        /// </summary>
        public static void setRecoveryMode(object o, ErrorType e, StringBuilder label)
        {
            SV.ForceRecoveryState = true;
            SV.ForceRecoveryReason.Clear();
            SV.ForceRecoveryReason.Append(
                "setRecoveryMode set SVForceRecoveryState = true because: ");
            SV.ForceRecoveryReason.Append(label);
            EngrLogger.Comment(SV.ForceRecoveryReason.ToString());
        }

        // groups of static methods for error handling
        // these methods manage the counter associated with the error source...
        // Parse Only Errors
        private static int parsePOnlyErrors = 0;
        private static int parsePOnlyErrorsLimit = 10;
        private static TimeSpan parsePOnlyErrorTimeout = new TimeSpan(0, 10, 0);
        private static TimeSpan lastParsePOnlyErrorTime = new TimeSpan(
            0);
        private static TimeSpan parsePOnlyTimeNow = new TimeSpan(0);

        public static void incrParsePOnlyErrors()
        {
            // Machine time is used rather than DateTime.Now, so setting the clock does not change
            // the measured gaps.
            parsePOnlyTimeNow = Utility.GetMachineTime();

            // counter only advances if the time of the most recent error is within
            // ten minutes of the previous error, otherwise the counter is zeroed...
            if (parsePOnlyErrors == 0)
            {
                lastParsePOnlyErrorTime = parsePOnlyTimeNow;
                parsePOnlyErrors = 1;
            }
            else
            {
                // Unlike logError, the gap is measured from the previous error, so a run never
                // expires while errors keep arriving less than ten minutes apart. Errors at 0, 6
                // and 14 minutes give a count of 3; a gap of 10 minutes or more restarts the count
                // at 1.
                if ((parsePOnlyTimeNow - lastParsePOnlyErrorTime) < parsePOnlyErrorTimeout)
                {
                    parsePOnlyErrors++;
                    // Exceeding the limit only prints a debug line; the counter keeps rising.
                    if (parsePOnlyErrors > parsePOnlyErrorsLimit)
                        Debug.Print("parsePOnly Errors exceeds limit");
                }
                else
                {
                    parsePOnlyErrors = 1;
                }
                lastParsePOnlyErrorTime = parsePOnlyTimeNow;
            }

        } // incrParsePOnlyErrors


        // Optode Error Handler Errors
        private static int optodeEHErrors = 0;
        private static int optodeEHErrorsLimit = 10;
        private static TimeSpan optodeEHErrorTimeout = new TimeSpan(0, 10, 0);
        private static TimeSpan lastoptodeEHErrorTime = new TimeSpan(
            0);
        private static TimeSpan optodeEHTimeNow = new TimeSpan(0);

        /// <summary>
        /// Follows the same gap rule as incrParsePOnlyErrors, but without a limit check.
        /// </summary>
        public static void incrOptodeEHErrors()
        {
            optodeEHTimeNow = Utility.GetMachineTime();

            // counter only advances if the time of the most recent error is within
            // ten minutes of the previous error, otherwise the counter is zeroed...
            if (optodeEHErrors == 0)
            {
                lastoptodeEHErrorTime = optodeEHTimeNow;
                optodeEHErrors = 1;
            }
            else
            {
                if ((optodeEHTimeNow - lastoptodeEHErrorTime) < optodeEHErrorTimeout)
                {
                    optodeEHErrors++;
                }
                else
                {
                    optodeEHErrors = 1;
                }
                lastoptodeEHErrorTime = optodeEHTimeNow;
            }
        } //incrOptodeEHErrors

        // Enqueue errors
        private static int enqueueErrors = 0;
        private static int enqueueErrorsLimit = 10;
        private static TimeSpan enqueueErrorTimeout = new TimeSpan(0, 10, 0);
        private static TimeSpan lastEnqueueErrorTime = new TimeSpan(
            0);
        private static TimeSpan enqueueTimeNow = new TimeSpan(0);
        /// <summary>
        /// Follows the same gap rule as incrParsePOnlyErrors, but without a limit check.
        /// </summary>
        public static void incrEnqueueErrors()
        {
            enqueueTimeNow = Utility.GetMachineTime();

            // counter only advances if the time of the most recent error is within
            // ten minutes of the previous error, otherwise the counter is zeroed...
            if (enqueueErrors == 0)
            {
                lastEnqueueErrorTime = enqueueTimeNow;
                enqueueErrors = 1;
            }
            else
            {
                if ((enqueueTimeNow - lastEnqueueErrorTime) < enqueueErrorTimeout)
                {
                    enqueueErrors++;
                }
                else
                {
                    enqueueErrors = 1;
                }
                lastEnqueueErrorTime = enqueueTimeNow;
            }

        } // incrEnqueueErrors


        /// <summary>
        /// -1 means no reference reading has been taken yet; 0 is the count right after the
        /// reference is taken.
        /// </summary>
        private static int stuckPressureErrors = -1;
        private static int stuckPressureErrorsLimit = 20;
        private static double lastPressure = Double.NaN;
        private static TimeSpan stuckPressureErrorPeriod = new TimeSpan(0, 10, 0);
        private static TimeSpan stuckPressureStartTime = new TimeSpan(0);
        private static TimeSpan stuckPressureTimeNow = new TimeSpan(0);

        public static bool isPressureStuck(double inPressure)
        {
            // NaN never equals itself, so it is mapped to 0.0; this lets a run of NaN readings
            // count as identical.
            if (Double.IsNaN(inPressure)) inPressure = 0.0;


            stuckPressureTimeNow = Utility.GetMachineTime();

            // counter only advances if the time of the most recent error is within
            // stuckPressureErrorPeriod, otherwise the counter is zeroed...
            if (stuckPressureErrors == -1)
            {
                lastPressure = inPressure;
                stuckPressureErrors++;
                stuckPressureStartTime = stuckPressureTimeNow;
            }
            else
            {
                // A differing reading drops the count to -1 but leaves lastPressure and the start
                // time as they are, so the next call takes a fresh reference.
                if (inPressure == lastPressure)
                {
                    stuckPressureErrors++;
                }
                else
                    stuckPressureErrors = -1;
            }
            // Both conditions must hold: more than ten minutes since the reference and more than
            // 20 matching readings. With a reading every 30 s, the first true comes at 10.5
            // minutes (count 21); with one reading a minute, it waits until 21 minutes.
            if ((stuckPressureTimeNow - stuckPressureStartTime) > stuckPressureErrorPeriod)
            {

                if (stuckPressureErrors > stuckPressureErrorsLimit)
                {
                    // Resetting means a fresh full period is needed before the method can report
                    // stuck again.
                    stuckPressureErrors = -1;
                    return true;
                }
                else
                    return false;
            }
            else
                return false;

        } // isPressureStuck

    }
}
