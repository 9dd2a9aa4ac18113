using System.Text;
using System;
using GHI.Utilities;
using HWModules;
using SWModules;

namespace CPF {
    public abstract class CommandHandler {
        /// General form of a command response pair
        public struct CommandResponse {
            public byte[] command;
            public byte[] response;
            public int maxRetries;
            public TimeSpan retryPeriod;
            public delegate void commandProcessor();
        }


        /// <summary>
        /// Shared across all handler instances, so only one command can be in flight at a time.
        /// </summary>
        protected static int numTrys = 0;
        protected static bool waitingForResponse = false;
        protected static DateTime CRStartTime = new DateTime();
        protected static CommandResponse currentCR = new CommandResponse(); //CR currently being processed

        private static StringBuilder sbTemp = new StringBuilder(64);
        protected static byte[] parsedResponse = new byte[512]; //Response read in from uart so far
        protected static NativeUART baseIOPort;

        /// <summary>
        /// Instantiates command handler object
        /// </summary>
        public CommandHandler(NativeUART inPort) {
            baseIOPort = inPort;
        }


        protected abstract void defineCommandResponses();



        /// <summary>
        /// Returns 0 while idle or still waiting, 1 once the expected response is found, -1 on a
        /// mismatched command or after retries run out. Intended to be polled with the same cr
        /// until it returns nonzero.
        /// </summary>
        public  int sendCommand(CommandResponse cr, bool wait) {
            //Write the command
            if (!waitingForResponse) {
                currentCR = cr;
                sbTemp.Clear();
                sbTemp.Append("Writing command: ");
                sbTemp.Append(SafeEncoding.GetChars(cr.command));
                EngrLogger.writeToColumns(sbTemp);
                
                baseIOPort.Write(cr.command, 0, cr.command.Length);

                // Without wait, no state is kept and the next call writes a new command rather
                // than polling.
                if (wait) {//Expect to receive a response from the thumbstraw
                    waitingForResponse = true;
                    CRStartTime = DateTime.Now;
                    numTrys = 0;
                }
                return 0;
            }

            // Ensure that we are handling the currently set command response
            if (cr.command != currentCR.command) {
                sbTemp.Clear();
                sbTemp.Append("Requesting new command: ");
                sbTemp.Append(SafeEncoding.GetChars(cr.command));
                sbTemp.Append("before previous command: ");
                sbTemp.Append(SafeEncoding.GetChars(currentCR.command));
                sbTemp.Append("completed ");
                EngrLogger.writeToColumns(sbTemp);

                return -1;
            }

            //Check for complete response
            if (parsedResponse.Length >= currentCR.response.Length) {
                // Matches the expected response anywhere in the buffer, so leading noise before it
                // is tolerated.
                if (Arrays.Contains(parsedResponse, 0, currentCR.response, 0, currentCR.response.Length) >= 0) {
                    sbTemp.Clear();
                    sbTemp.Append("Got correct response: ");
                    sbTemp.Append(SafeEncoding.GetChars(parsedResponse));
                    EngrLogger.writeToColumns(sbTemp);
                    waitingForResponse = false;

                    // Clearing keeps a stale match from completing the next command.
                    Array.Clear(parsedResponse, 0, parsedResponse.Length);
                    return 1;
                }
            }

            //Check for command timeout
            if ((DateTime.Now - CRStartTime) > currentCR.retryPeriod) {
                numTrys++;
                sbTemp.Clear();
                sbTemp.Append(SafeEncoding.GetChars(currentCR.command));
                sbTemp.Append(" Retry num: ");
                sbTemp.Append(numTrys.ToString());
                EngrLogger.writeToColumns(sbTemp);

                // With maxRetries 3 the call fails when the fourth retry period runs out.
                if (numTrys > currentCR.maxRetries) {
                    sbTemp.Clear();
                    sbTemp.Append(SafeEncoding.GetChars(currentCR.command));
                    sbTemp.Append(" Exceeded max number of retries");
                    EngrLogger.writeToColumns(sbTemp);
                    
                    //Fail out
                    waitingForResponse = false;
                    Array.Clear(parsedResponse, 0, parsedResponse.Length);
                    return -1;
                }
                // Send the command again and wait a whole retry period for its response.
                baseIOPort.Write(currentCR.command, 0, currentCR.command.Length);
                CRStartTime = DateTime.Now;
            }
            return 0; //still waiting
        }

    }
}
